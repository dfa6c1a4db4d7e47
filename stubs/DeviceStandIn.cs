// Stand-in for the controller: answers the online-debug commands from what it is sent,
// with no delays and no failures, so that the library can run where no device is.
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalmenex.OnlineDebugOpenHost.Commands;

namespace Jalmenex.OnlineDebugOpenHost.Stubs
{
    public sealed class DeviceStandIn : IDebuggingTransport
    {
        private readonly Version _version;
        private readonly ushort _commandBufferSize;
        private readonly ushort _inputBufferSize;
        private readonly SortedDictionary<byte, List<byte>> _commandBlocks = new SortedDictionary<byte, List<byte>>();
        private byte _lastWrittenBlock;
        private byte[] _snapshot;

        public DeviceStandIn(Version version, ushort commandBufferSize, ushort inputBufferSize)
        {
            _version = version;
            _commandBufferSize = commandBufferSize;
            _inputBufferSize = inputBufferSize;
        }

        public void OpenConnection()
        {
        }

        public void CloseConnection()
        {
        }

        public Task<byte[]> SendData(IEnumerable<byte> data, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return Task.FromCanceled<byte[]>(token);
            }
            var request = data.ToArray();
            var answer = new List<byte> { request[0] };
            answer.AddRange(Answer((byte)(request[0] >> 1), request.Skip(1).ToArray()));
            return Task.FromResult(answer.ToArray());
        }

        private IEnumerable<byte> Answer(byte commandNumber, byte[] data)
        {
            switch (commandNumber)
            {
                case 2: // ReadDebugInfo
                    return new[] { (byte)DebugCommandStatus.Ok, (byte)_version.Major, (byte)_version.Minor, (byte)_version.Build }
                        .Concat(BitConverter.GetBytes(_commandBufferSize))
                        .Concat(BitConverter.GetBytes(_inputBufferSize));
                case 3: // StartDebugMode
                    return Status(DebugCommandStatus.Ok);
                case 4: // WriteUserProgramCommandBlock
                    return Write(BitConverter.ToUInt16(data, 0), data[2], data.Skip(3).ToArray());
                case 1: // Verify
                    if (_commandBlocks.Count == 0)
                    {
                        return Status(DebugCommandStatus.ProgramNotExist);
                    }
                    var crc = Crc32.HashToUInt32(_commandBlocks.Values.SelectMany(block => block).ToArray());
                    return Status(DebugCommandStatus.Ok).Concat(BitConverter.GetBytes(crc));
                case 8: // RunProgram
                    return Status(_commandBlocks.Count == 0 ? DebugCommandStatus.CommandNotExecuted : DebugCommandStatus.Ok);
                case 5: // UpdateData
                    var lastBlock = _commandBlocks.TryGetValue(_lastWrittenBlock, out var block) ? block.ToArray() : new byte[0];
                    _snapshot = new[] { _lastWrittenBlock }
                        .Concat(BitConverter.GetBytes((ushort)lastBlock.Length))
                        .Concat(lastBlock)
                        .ToArray();
                    return Status(DebugCommandStatus.Ok);
                case 6: // ReadData
                    return _snapshot == null ? Status(DebugCommandStatus.DataNotReady) : Status(DebugCommandStatus.Ok).Concat(_snapshot);
                default:
                    return Status(DebugCommandStatus.Unknown);
            }
        }

        private IEnumerable<byte> Write(ushort offset, byte commandBlockNumber, byte[] data)
        {
            if (data.Length > _inputBufferSize)
            {
                return Status(DebugCommandStatus.InputBufferOverflow);
            }
            if (!_commandBlocks.TryGetValue(commandBlockNumber, out var block))
            {
                block = new List<byte>();
                _commandBlocks.Add(commandBlockNumber, block);
            }
            while (block.Count < offset + data.Length)
            {
                block.Add(0);
            }
            for (var i = 0; i < data.Length; i++)
            {
                block[offset + i] = data[i];
            }
            _lastWrittenBlock = commandBlockNumber;
            return Status(DebugCommandStatus.Ok);
        }

        private static IEnumerable<byte> Status(DebugCommandStatus status)
        {
            yield return (byte)status;
        }
    }
}
