/*
 * Runs one full online-debug session from the command line against a DeviceStandIn: read the debug
 * info, start debug mode, write the file as numbered command blocks, verify by CRC-32, run, then
 * update and read back data. All command objects share one transport and one parser. The debug
 * info read first sets the block size and is handed to the writer. The four command failures
 * caught below print and exit with 1, and the connection is closed on every path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Jalmenex.General;
using Jalmenex.OnlineDebugOpenHost.Commands;
using Jalmenex.OnlineDebugOpenHost.Events;
using Jalmenex.OnlineDebugOpenHost.Stubs;

namespace Jalmenex.OnlineDebugOpenHost.Example
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: dotnet run --project example -- PROGRAM_FILE");
                return 1;
            }
            var program = File.ReadAllBytes(args[0]);
            // The 32-byte command buffer that ReadDebugInfo reports back becomes the block size
            // below.
            var device = new DeviceStandIn(new Version(1, 2, 3), 32, 16);
            var parser = new CommandResponceParser();
            var timeouts = new AttemptTimeouts();
            var token = CancellationToken.None;

            device.OpenConnection();
            Console.WriteLine("connection opened");
            try
            {
                var debugInfo = await new ReadDebugInfoCommand(device, parser).Execute(token);
                // DeviceDebugInfo keeps the version it was read with private.
                var version = typeof(DeviceDebugInfo).GetField("_version", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(debugInfo);
                Console.WriteLine($"debug info: version {version}, command buffer {debugInfo.CommandBufferSize}, input buffer {debugInfo.InputBufferSize}");

                await new StartDebugModeCommand(device, parser).Execute(token);
                Console.WriteLine("debug mode started");

                var writer = new WriteUserProgramCommandBlock(device, parser, debugInfo);
                // Chunk cuts the file into blocks of CommandBufferSize bytes, with the last one
                // shorter: a 70-byte file with a 32-byte buffer gives blocks of 32, 32 and 6
                // bytes.
                var blocks = program.Chunk(debugInfo.CommandBufferSize).Select(bytes => new ProgramCommandBlock(bytes)).ToList();
                var blockNumber = 0;
                // The handler captures the blockNumber variable itself, not a copy, so it prints
                // the index of the block being written when the event is raised. It stays in the
                // static handler list for the rest of the process.
                DomainEvents.Register<CommandBlockWasWrited>(e => Console.WriteLine($"command block {blockNumber} written"));
                for (; blockNumber < blocks.Count; blockNumber++)
                {
                    // A block is skipped when the writer reports that it needs no write; the tests
                    // show the writer declining a block with the same bytes as the one it has just
                    // written.
                    if (!blocks[blockNumber].IsEmpty() && writer.ShouldWriteCommandBlock(blocks[blockNumber]))
                    {
                        await writer.Execute(blocks[blockNumber], (byte)blockNumber, timeouts, token);
                    }
                }

                var crc = await new VerifyCommand(device, parser).Execute(token);
                Console.WriteLine($"program CRC-32: {crc:x8}");

                await new RunProgramCommand(device, parser).Execute(token);
                Console.WriteLine("program running");

                await new UpdateDataCommand(device, parser).Execute(timeouts, token);
                Console.WriteLine("data updated");

                var (number, length, data) = await new ReadDataCommand(device, parser).Execute(timeouts, token);
                Console.WriteLine($"data: command block {number}, length {length}, bytes {BitConverter.ToString(data)}");
            }
            catch (Exception e) when (e is DebugCommandException || e is CommandNotAcceptedException
                                      || e is InvalidResponseException || e is TimeoutException)
            {
                // Only these four exception types are reported here. Any other exception leaves
                // Main after the finally block has closed the connection.
                Console.WriteLine($"{e.GetType().Name}: {e.Message}");
                return 1;
            }
            finally
            {
                device.CloseConnection();
                Console.WriteLine("connection closed");
            }
            return 0;
        }

        private sealed class AttemptTimeouts : IAttemptTimeoutProvider
        {
            public IEnumerable<int> GetTimeoutBetweenAttempts()
            {
                // Millisecond delays between attempts, handed to the block writer, UpdateData and
                // ReadData.
                return new[] { 10, 50, 100 };
            }
        }

        private sealed class ProgramCommandBlock : IUserProgramCommandBlock
        {
            private readonly byte[] _bytes;

            public ProgramCommandBlock(byte[] bytes)
            {
                _bytes = bytes;
            }

            /// <summary>
            /// Yields fragments of at most maxFragmentSize bytes, each tagged with its offset in
            /// the block: 10 bytes with a size of 4 give offsets 0, 4 and 8 holding 4, 4 and 2
            /// bytes.
            /// </summary>
            public IEnumerable<FragmentCommandBlock> Pack(int maxFragmentSize)
            {
                for (var offset = 0; offset < _bytes.Length; offset += maxFragmentSize)
                {
                    yield return new FragmentCommandBlock(_bytes.Skip(offset).Take(maxFragmentSize), (ushort)offset);
                }
            }

            public bool IsEmpty()
            {
                return _bytes.Length == 0;
            }
        }
    }
}
