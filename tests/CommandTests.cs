/*
 * xUnit tests for the online-debug command classes. They run either against DeviceStandIn or
 * against Transport, a scripted fake that records every request and can fail its first sends with
 * TimeoutException. Run dispatches on a command number so that theories can drive each command the
 * same way, and Answer builds replies as a header byte, a status byte and zero-filled data. The
 * expected attempt counts separate commands called without waits (three sends) from those given a
 * Waits list (two sends with TwoWaits).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Hashing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalmenex.General;
using Jalmenex.OnlineDebugOpenHost.Commands;
using Jalmenex.OnlineDebugOpenHost.Events;
using Jalmenex.OnlineDebugOpenHost.Stubs;
using Xunit;

namespace Jalmenex.OnlineDebugOpenHost.Tests
{
    // ToggleBitManager and DomainEvents are static: the tests stay in one class, so they run one at a time.
    public class CommandTests
    {
        private static readonly CommandResponceParser Parser = new CommandResponceParser();
        private static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// Two 1 ms waits: the commands that take a wait list are expected to send twice with it,
        /// so the attempt counts in the theories below depend on this length.
        /// </summary>
        private static readonly Waits TwoWaits = new Waits(1, 1);

        [Fact]
        public async Task ReadDebugInfo_ReturnsWhatTheDeviceReports()
        {
            var device = new DeviceStandIn(new Version(1, 2, 3), 32, 4);

            var info = await new ReadDebugInfoCommand(device, Parser).Execute(None);

            Assert.Equal(new DeviceDebugInfo(new Version(1, 2, 3), 32, 4), info);
            // A different version makes the debug info unequal, so equality covers the version as
            // well as the buffer sizes.
            Assert.NotEqual(new DeviceDebugInfo(new Version(1, 2, 4), 32, 4), info);
        }

        [Fact]
        public async Task StartDebugMode_CompletesOnOk()
        {
            await new StartDebugModeCommand(new DeviceStandIn(new Version(1, 0, 0), 32, 4), Parser).Execute(None);
        }

        [Fact]
        public async Task Write_SendsFragmentsAndTheDeviceHoldsTheBlock()
        {
            var device = new DeviceStandIn(new Version(1, 0, 0), 32, 4);
            // Wraps the device so that each request is recorded; .Result does not block because
            // DeviceStandIn.SendData returns an already completed task.
            var transport = new Transport(request => device.SendData(request, None).Result);
            var writer = new WriteUserProgramCommandBlock(transport, Parser, new DeviceDebugInfo(new Version(1, 0, 0), 32, 4));
            var raised = 0;
            DomainEvents.Register<CommandBlockWasWrited>(e => raised++);
            // Ten bytes against a 4-byte input buffer must go out as three fragments.
            var block = new Block(1, 2, 3, 4, 5, 6, 7, 8, 9, 10);

            await writer.Execute(block, 5, TwoWaits, None);

            // The header byte holds the command number shifted left by one, so shifting right
            // recovers it whatever the low bit is.
            Assert.All(transport.Sent, request => Assert.Equal(WriteUserProgramCommandBlock.Number, request[0] >> 1));
            // After the header, each request carries the offset as two little-endian bytes (0, 4,
            // 8), the block number 5, then at most 4 data bytes.
            Assert.Equal(new[]
            {
                new byte[] { 0, 0, 5, 1, 2, 3, 4 },
                new byte[] { 4, 0, 5, 5, 6, 7, 8 },
                new byte[] { 8, 0, 5, 9, 10 }
            }, transport.Sent.Select(request => request.Skip(1).ToArray()));
            // One event for the whole block, not one per fragment.
            Assert.Equal(1, raised);
            // The writer declines a block with the same bytes as the one it has just written and
            // accepts a different one.
            Assert.False(writer.ShouldWriteCommandBlock(new Block(1, 2, 3, 4, 5, 6, 7, 8, 9, 10)));
            Assert.True(writer.ShouldWriteCommandBlock(new Block(1, 2, 3)));
            // DeviceStandIn's UpdateData snapshots the last written block, and ReadData returns
            // that snapshot as number, length and bytes.
            await new UpdateDataCommand(device, Parser).Execute(TwoWaits, None);
            var (number, length, data) = await new ReadDataCommand(device, Parser).Execute(TwoWaits, None);
            Assert.Equal(5, number);
            Assert.Equal(10, length);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, data);
        }

        [Fact]
        public async Task Verify_ReturnsTheCrc32OfWhatWasWritten()
        {
            var device = await DeviceWith(new byte[] { 10, 20, 30, 40, 50 });

            var crc = await new VerifyCommand(device, Parser).Execute(None);

            // The expected value is computed with the same Crc32 over the written bytes, so the
            // bytes must come back unchanged and in order.
            Assert.Equal(Crc32.HashToUInt32(new byte[] { 10, 20, 30, 40, 50 }), crc);
        }

        [Fact]
        public async Task RunProgram_CompletesOnOk()
        {
            // DeviceWith is needed because DeviceStandIn answers RunProgram with
            // CommandNotExecuted while it holds no blocks.
            await new RunProgramCommand(await DeviceWith(new byte[] { 1 }), Parser).Execute(None);
        }

        [Fact]
        public async Task UpdateThenReadData_ReturnsTheThreeValues()
        {
            var device = await DeviceWith(new byte[] { 7, 8, 9 });

            await new UpdateDataCommand(device, Parser).Execute(TwoWaits, None);
            var (number, length, data) = await new ReadDataCommand(device, Parser).Execute(TwoWaits, None);

            // DeviceWith writes as block 0, so the snapshot reports block 0 with 3 bytes.
            Assert.Equal(0, number);
            Assert.Equal(3, length);
            Assert.Equal(new byte[] { 7, 8, 9 }, data);
        }

        [Fact]
        public void Parser_SplitsHeaderStatusAndData()
        {
            // 0x0B is 5 shifted left by one with the low bit set, which gives Header(5, true); the
            // second byte is the status and the remaining bytes are custom data.
            var responce = Parser.Parse(new byte[] { 0x0B, 0x04, 9, 8 });

            Assert.Equal(new Header(5, true), responce.GetHeader());
            Assert.Equal(DebugCommandStatus.DataNotReady, responce.Status);
            Assert.Equal(new byte[] { 9, 8 }, responce.GetCustomData());
        }

        [Fact]
        public async Task TimingOutOnce_IsTriedAgainAfterTheWait()
        {
            // The first send fails with TimeoutException and the second is answered, so exactly
            // two requests must be recorded.
            var transport = new Transport(Ok) { TimeoutsLeft = 1 };

            await Run(UpdateDataCommand.Number, transport);

            Assert.Equal(2, transport.Sent.Count);
        }

        [Theory]
        [InlineData(VerifyCommand.Number, 3)]
        [InlineData(ReadDebugInfoCommand.Number, 3)]
        [InlineData(StartDebugModeCommand.Number, 3)]
        [InlineData(RunProgramCommand.Number, 3)]
        [InlineData(WriteUserProgramCommandBlock.Number, 2)]
        [InlineData(UpdateDataCommand.Number, 2)]
        [InlineData(ReadDataCommand.Number, 2)]
        public async Task AlwaysTimingOut_EndsInTimeoutAfterEveryAttempt(byte command, int attempts)
        {
            // int.MaxValue keeps every send timing out, so the expected counts are the limits of
            // each command's own attempts.
            var transport = new Transport(Ok) { TimeoutsLeft = int.MaxValue };

            await Assert.ThrowsAsync<TimeoutException>(() => Run(command, transport));

            Assert.Equal(attempts, transport.Sent.Count);
        }

        [Theory]
        [InlineData(VerifyCommand.Number, 3)]
        [InlineData(ReadDebugInfoCommand.Number, 3)]
        [InlineData(StartDebugModeCommand.Number, 3)]
        [InlineData(RunProgramCommand.Number, 3)]
        [InlineData(WriteUserProgramCommandBlock.Number, 2)]
        [InlineData(UpdateDataCommand.Number, 2)]
        [InlineData(ReadDataCommand.Number, 2)]
        public async Task AnswersToAnotherCommand_EndInCommandNotAccepted(byte command, int attempts)
        {
            // XOR with 0x40 flips bit 5 of the command number in the answer's header, so a request
            // for command 5 is answered as command 37. Every attempt is rejected until the count
            // runs out.
            var transport = new Transport(request => Answer(request[0] ^ 0x40, DebugCommandStatus.Ok));

            await Assert.ThrowsAsync<CommandNotAcceptedException>(() => Run(command, transport));

            Assert.Equal(attempts, transport.Sent.Count);
        }

        [Theory]
        [InlineData(WriteUserProgramCommandBlock.Number, DebugCommandStatus.CommandNotExecuted, 0)]
        [InlineData(WriteUserProgramCommandBlock.Number, DebugCommandStatus.Ok, 0x40)]
        [InlineData(UpdateDataCommand.Number, DebugCommandStatus.CommandNotExecuted, 0)]
        [InlineData(UpdateDataCommand.Number, DebugCommandStatus.Ok, 0x40)]
        [InlineData(ReadDataCommand.Number, DebugCommandStatus.DataNotReady, 0)]
        [InlineData(ReadDataCommand.Number, DebugCommandStatus.Ok, 0x40)]
        public async Task DeviceNotReadyYet_IsTriedAgainAfterTheWait(byte command, DebugCommandStatus status, int otherCommand)
        {
            // The clock starts on the first request only, since Start on a running Stopwatch does
            // nothing, so later requests measure the time since the first.
            var clock = new Stopwatch();
            var transport = new Transport(request =>
            {
                clock.Start();
                // Within the first 50 ms the answer carries the given status, or, when
                // otherCommand is 0x40, another command's header; after that it is Ok. With 100 ms
                // waits, the first attempt gets the not-ready answer and the retry at about 100 ms
                // gets Ok, giving two requests and no exception.
                return clock.ElapsedMilliseconds < 50 ? Answer(request[0] ^ otherCommand, status) : Ok(request);
            });

            await Run(command, transport, new Waits(100, 100));

            Assert.Equal(2, transport.Sent.Count);
        }

        [Theory]
        [InlineData(VerifyCommand.Number, DebugCommandStatus.CommandNotExecuted, 3)]
        [InlineData(ReadDebugInfoCommand.Number, DebugCommandStatus.CommandNotExecuted, 3)]
        [InlineData(StartDebugModeCommand.Number, DebugCommandStatus.CommandNotExecuted, 3)]
        [InlineData(RunProgramCommand.Number, DebugCommandStatus.CommandNotExecuted, 3)]
        [InlineData(WriteUserProgramCommandBlock.Number, DebugCommandStatus.CommandNotExecuted, 2)]
        [InlineData(UpdateDataCommand.Number, DebugCommandStatus.CommandNotExecuted, 2)]
        [InlineData(ReadDataCommand.Number, DebugCommandStatus.CommandNotExecuted, 2)]
        [InlineData(ReadDataCommand.Number, DebugCommandStatus.DataNotReady, 2)]
        [InlineData(VerifyCommand.Number, DebugCommandStatus.ProgramNotExist, 1)]
        [InlineData(UpdateDataCommand.Number, DebugCommandStatus.DeviceWasRestarted, 1)]
        [InlineData(StartDebugModeCommand.Number, DebugCommandStatus.DeviceWasRestarted, 1)]
        [InlineData(WriteUserProgramCommandBlock.Number, DebugCommandStatus.InputBufferOverflow, 1)]
        public async Task ErrorStatus_EndsInDebugCommandException(byte command, DebugCommandStatus status, int attempts)
        {
            // The status comes back under the request's own header, so only the status decides the
            // outcome.
            var transport = new Transport(request => Answer(request[0], status));

            var error = await Assert.ThrowsAsync<DebugCommandException>(() => Run(command, transport));

            Assert.Equal(status, error.CommandStatus);
            Assert.Equal($"Command not executed: {status}", error.Message);
            // CommandNotExecuted, and DataNotReady for ReadData, are retried up to each command's
            // limit, while the other statuses listed fail on the first answer.
            Assert.Equal(attempts, transport.Sent.Count);
        }

        [Fact]
        public async Task UnhandledStatus_EndsInNotSupported()
        {
            var transport = new Transport(request => Answer(request[0], DebugCommandStatus.ProgramIsDisabled));

            // ProgramIsDisabled is expected to give NotSupportedException rather than
            // DebugCommandException.
            await Assert.ThrowsAsync<NotSupportedException>(() => Run(RunProgramCommand.Number, transport));
        }

        [Theory]
        [InlineData(VerifyCommand.Number)]
        [InlineData(ReadDebugInfoCommand.Number)]
        [InlineData(ReadDataCommand.Number)]
        public async Task TooLittleData_IsAnInvalidResponse(byte command)
        {
            // Ok with only 2 data bytes, fewer than these commands read. The default of 7 matches
            // the 7 bytes that DeviceStandIn puts after the status for ReadDebugInfo.
            var transport = new Transport(request => Answer(request[0], DebugCommandStatus.Ok, 2));

            await Assert.ThrowsAsync<InvalidResponseException>(() => Run(command, transport));
        }

        [Fact]
        public void AnswerShorterThanTwoBytes_IsAnInvalidResponse()
        {
            // A one-byte answer has a header but no status byte.
            var error = Assert.Throws<InvalidResponseException>(() => Parser.Parse(new byte[] { 1 }));

            Assert.Equal("Incorrect ad8005 response: Device can not receive commands.", error.Message);
        }

        [Fact]
        public async Task ToggleBit_FlipsOnlyAfterAnAnswerWithTheSentBit()
        {
            var echo = new Transport(Ok);
            // Both answers echo the header, so each is accepted and the toggle bit flips between
            // the two requests.
            await Run(StartDebugModeCommand.Number, echo);
            await Run(StartDebugModeCommand.Number, echo);
            // The answer carries the opposite low bit, so it is rejected; the bit must not flip,
            // and every retry repeats the same header byte.
            var otherBit = new Transport(request => Answer(request[0] ^ 1, DebugCommandStatus.Ok));
            await Assert.ThrowsAsync<CommandNotAcceptedException>(() => Run(UpdateDataCommand.Number, otherBit));

            // The starting bit depends on the tests run before this one, so only the relations
            // between headers are checked.
            Assert.NotEqual(echo.Sent[0][0], echo.Sent[1][0]);
            Assert.All(otherBit.Sent, request => Assert.Equal(otherBit.Sent[0][0], request[0]));
        }

        [Fact]
        public void FragmentCommandBlock_AddJoinsDataAndKeepsTheFirstOffset()
        {
            var joined = new FragmentCommandBlock(new byte[] { 1, 2 }, 4).Add(new FragmentCommandBlock(new byte[] { 3 }, 6));

            // Add appends the second fragment's bytes and keeps the first offset, 4; equality
            // compares both the bytes and the offset.
            Assert.Equal(new FragmentCommandBlock(new byte[] { 1, 2, 3 }, 4), joined);
            Assert.NotEqual(new FragmentCommandBlock(new byte[] { 1, 2, 3 }, 6), joined);
            Assert.NotEqual(new FragmentCommandBlock(new byte[] { 1, 2, 4 }, 4), joined);
        }

        private static async Task<DeviceStandIn> DeviceWith(byte[] program)
        {
            // The 4-byte input buffer sends the program out in fragments of at most 4 bytes,
            // always as command block 0.
            var device = new DeviceStandIn(new Version(1, 0, 0), 32, 4);
            var info = await new ReadDebugInfoCommand(device, Parser).Execute(None);
            await new WriteUserProgramCommandBlock(device, Parser, info).Execute(new Block(program), 0, TwoWaits, None);
            return device;
        }

        /// <summary>
        /// Maps a command number onto a call of that command with fixed arguments; any number not
        /// listed, ReadDataCommand.Number included, runs ReadData.
        /// </summary>
        private static Task Run(byte command, IDebuggingTransport transport, Waits waits = null)
        {
            waits = waits ?? TwoWaits;
            switch (command)
            {
                case VerifyCommand.Number:
                    return new VerifyCommand(transport, Parser).Execute(None);
                case ReadDebugInfoCommand.Number:
                    return new ReadDebugInfoCommand(transport, Parser).Execute(None);
                case StartDebugModeCommand.Number:
                    return new StartDebugModeCommand(transport, Parser).Execute(None);
                case RunProgramCommand.Number:
                    return new RunProgramCommand(transport, Parser).Execute(None);
                case WriteUserProgramCommandBlock.Number:
                    // Three bytes against a 4-byte input buffer make a single fragment.
                    return new WriteUserProgramCommandBlock(transport, Parser, new DeviceDebugInfo(new Version(1, 0, 0), 32, 4))
                        .Execute(new Block(1, 2, 3), 0, waits, None);
                case UpdateDataCommand.Number:
                    return new UpdateDataCommand(transport, Parser).Execute(waits, None);
                default:
                    return new ReadDataCommand(transport, Parser).Execute(waits, None);
            }
        }

        private static byte[] Ok(byte[] request)
        {
            return Answer(request[0], DebugCommandStatus.Ok);
        }

        /// <summary>
        /// header is an int because callers pass XOR results; the data is dataLength zero bytes, 7
        /// by default.
        /// </summary>
        private static byte[] Answer(int header, DebugCommandStatus status, int dataLength = 7)
        {
            return new[] { (byte)header, (byte)status }.Concat(new byte[dataLength]).ToArray();
        }

        private sealed class Transport : IDebuggingTransport
        {
            private readonly Func<byte[], byte[]> _answer;

            public Transport(Func<byte[], byte[]> answer)
            {
                _answer = answer;
            }

            public List<byte[]> Sent { get; } = new List<byte[]>();

            public int TimeoutsLeft { get; set; }

            public void OpenConnection()
            {
            }

            public void CloseConnection()
            {
            }

            public Task<byte[]> SendData(IEnumerable<byte> data, CancellationToken token)
            {
                // The request is recorded before the timeout check, so timed-out attempts are
                // counted too. The timeout comes back as a faulted task, so it surfaces at the
                // caller's await.
                var request = data.ToArray();
                Sent.Add(request);
                if (TimeoutsLeft-- > 0)
                {
                    return Task.FromException<byte[]>(new TimeoutException());
                }
                return Task.FromResult(_answer(request));
            }
        }

        private sealed class Waits : IAttemptTimeoutProvider
        {
            private readonly int[] _waits;

            public Waits(params int[] waits)
            {
                _waits = waits;
            }

            public IEnumerable<int> GetTimeoutBetweenAttempts()
            {
                return _waits;
            }
        }

        private sealed class Block : IUserProgramCommandBlock
        {
            private readonly byte[] _bytes;

            public Block(params byte[] bytes)
            {
                _bytes = bytes;
            }

            /// <summary>
            /// Fragments of at most maxFragmentSize bytes tagged with their offset; an empty block
            /// yields none.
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
