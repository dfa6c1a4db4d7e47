/*
 * Status codes a device returns for a debug command, stored in one byte; value 0x05 has no member.
 */
namespace Jalmenex.OnlineDebugOpenHost.Commands
{
    public enum DebugCommandStatus : byte
    {
        Ok = 0x00,
        DeviceWasRestarted = 0x01,
        CommandNotExecuted = 0x02,
        InputBufferOverflow = 0x03,
        DataNotReady = 0x04,
        ProgramIsDisabled = 0x06,
        ProgramNotExist = 0x07,
        Unknown = 0x64
    }
}
