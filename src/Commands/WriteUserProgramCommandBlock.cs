/*
 * Writes a user program command block to a device. The block is packed into fragments sized to the
 * device's input buffer. Each fragment is sent in turn behind a fresh header and retried on the
 * delay schedule from the timeout provider. Status codes in the replies decide between success,
 * retry and failure. The fragments last written in full are kept, so a later call can tell whether
 * the same block must be sent again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Runtime.CompilerServices;
using Jalmenex.General;
using Jalmenex.OnlineDebugOpenHost.Events;

namespace Jalmenex.OnlineDebugOpenHost.Commands
{
    public sealed class WriteUserProgramCommandBlock : BaseDebugCommand
    {
        /// <summary>
        /// Command code passed to CreateHeader for every fragment this class sends.
        /// </summary>
        public const byte Number = 0x4;

        private readonly IDebuggingTransport _transportProtocol;

        private readonly ICommandResponceParser _parser;

        private readonly DeviceDebugInfo _debugInfo;

        /// <summary>
        /// Fragments of the last block written in full. It starts empty, so until the first
        /// successful Execute any block that packs to one or more fragments is reported as needing
        /// a write.
        /// </summary>
        private ICollection<FragmentCommandBlock> _lastPackedCommandBlock;

        public WriteUserProgramCommandBlock(IDebuggingTransport transportProtocol, 
            ICommandResponceParser parser, DeviceDebugInfo debugInfo)
        {
            _transportProtocol = transportProtocol;
            _parser = parser;
            _debugInfo = debugInfo;

            _lastPackedCommandBlock = new List<FragmentCommandBlock>();
        }

        public async Task Execute(
            IUserProgramCommandBlock commandBlock,
            byte commandBlockNumber,
            IAttemptTimeoutProvider attemptTimeoutProvider,
            CancellationToken token)
        {
            // Materialized once so every fragment gets the same number of tries and the same
            // delays; the list length is the number of tries per fragment.
            var timeouts = attemptTimeoutProvider.GetTimeoutBetweenAttempts().ToList();
            var packedBlocks = commandBlock.Pack(_debugInfo.InputBufferSize).ToList();
            foreach (var fragment in packedBlocks)
            {
                await TrySendFragment(fragment, commandBlockNumber, timeouts, token);
            }
            // Set only after every fragment was sent. If any fragment throws, the previous record
            // stays and ShouldWriteCommandBlock keeps reporting that a write is needed.
            _lastPackedCommandBlock = packedBlocks;

            DomainEvents.Raise(new CommandBlockWasWrited());
        }

        public bool ShouldWriteCommandBlock(IUserProgramCommandBlock commandBlock)
        {
            // Packs the block again with the same buffer size and compares it fragment by fragment
            // using FragmentCommandBlock equality. A block that packs to no fragments equals the
            // initial empty record, so this returns false.
            return !_lastPackedCommandBlock.SequenceEqual(commandBlock.Pack(_debugInfo.InputBufferSize));
        }

        private async Task TrySendFragment(FragmentCommandBlock fragment,
            byte commandBlockNumber, IList<int> timeouts, CancellationToken token)
        {
            // One try per entry in timeouts; with an empty list the loop never runs and
            // TimeoutException is thrown without sending anything.
            int attemptsLeft = timeouts.Count;
            int attemptNumber = 0;
            while(attemptsLeft > 0)
            {
                try
                {
                    // A new header is made on each try and then checked against the header in the
                    // device's reply.
                    var header = CreateHeader(Number);
                    var responce = await
                        _transportProtocol.SendData(header.Format().Concat(FormatFragment(fragment, 
                            commandBlockNumber)), token).WithAggregatedExceptions();
                    var parsedResponce = _parser.Parse(responce);

                    var deviceHeader = parsedResponce.GetHeader();
                    HandleToggleBit(header, deviceHeader);
                    if (!IsCommandAccepted(header, deviceHeader))
                    {
                        // A rejected command is retried silently until the last try, which throws
                        // instead.
                        if (attemptsLeft == 1)
                        {
                            throw new CommandNotAcceptedException();
                        }
                    }
                    else if(IsCommandCompleted(parsedResponce.Status, attemptsLeft == 1))
                    {
                        return;
                    }
                }
                catch (AggregateException e)
                {
                    // Timeouts are swallowed so the loop retries; Handle rethrows if any flattened
                    // inner exception is not a TimeoutException.
                    e.Flatten().Handle(item => item is TimeoutException);
                }
                // The delay after try n is timeouts[n]. After a swallowed timeout on the final
                // try, this delay still runs before TimeoutException is thrown.
                await TaskEx.Delay(timeouts[attemptNumber]);
                attemptsLeft--;
                attemptNumber++;
            }
            throw new TimeoutException();
        }

        /// <summary>
        /// Payload layout: the offset bytes from BitConverter, in the host's byte order and sized
        /// by Offset's type, then one byte of block number, then the fragment data.
        /// </summary>
        private static IEnumerable<byte> FormatFragment(FragmentCommandBlock fragment, byte commandBlockNumber)
        {
            var data = BitConverter.GetBytes(fragment.Offset);
            for(int i = 0; i < data.Length; i++)
            {
                yield return data[i];
            }
            yield return commandBlockNumber;
            foreach(byte item in fragment.GetData())
            {
                yield return item;
            }
        }

        /// <summary>
        /// Returns true only for Ok; false tells the caller to retry.
        /// </summary>
        private static bool IsCommandCompleted(DebugCommandStatus status, bool isLastAttempt)
        {
            switch (status)
            {
                case DebugCommandStatus.Ok:
                    return true;
                case DebugCommandStatus.DeviceWasRestarted:
                case DebugCommandStatus.InputBufferOverflow:
                case DebugCommandStatus.Unknown:
                    throw new DebugCommandException(status);
                case DebugCommandStatus.CommandNotExecuted:
                    // CommandNotExecuted is retried, except on the last try, where it becomes an
                    // error.
                    if(isLastAttempt)
                    {
                        throw new DebugCommandException(status);
                    }
                    return false;
                // DataNotReady, ProgramIsDisabled, ProgramNotExist and any unnamed byte all land
                // here.
                default:
                    throw new NotSupportedException();
            }
        }
    }
}
