/*
 * Splits a raw reply into header, status and payload, and rejects replies shorter than two bytes.
 */
using System.Collections.Generic;
using System.Linq;
using Jalmenex.OnlineDebugOpenHost.Properties;

namespace Jalmenex.OnlineDebugOpenHost
{
    public sealed class CommandResponceParser : ICommandResponceParser
    {
        public CommandResponce Parse(IEnumerable<byte> data)
        {
            var buffer = data.ToArray();
            if (buffer.Length < 2)
                throw new InvalidResponseException(Resources.OnlineDebug_InvalidResponseHeader);

            // Byte 0 holds the command number in bits 1–7 and the toggle bit in bit 0, so 0x0D
            // gives command 6 with the toggle set.
            return new CommandResponce((byte)(buffer[0] >> 1),
                                       (buffer[0] & 1) != 0,
                                       buffer[1],
                                       buffer.Skip(2).ToArray());
        }
    }
}
