/*
 * Sends command number 1 and returns a 32-bit value from the reply, trying up to three times. Each
 * attempt creates a header, sends it, parses the response and checks the header and status.
 * Timeouts, rejected headers and CommandNotExecuted are retried until the third attempt, where the
 * last two throw. Once the status is Ok, the payload is decoded or InvalidResponseException is
 * thrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmenex.OnlineDebugOpenHost.Commands
{
    public sealed class VerifyCommand : BaseDebugCommand
    {
        public const byte Number = 1;

        private readonly IDebuggingTransport _transport;
        private readonly ICommandResponceParser _parser;

        public VerifyCommand(IDebuggingTransport transport, ICommandResponceParser parser)
        {
            _transport = transport;
            _parser = parser;
        }

        public async Task<uint> Execute(CancellationToken token)
        {
            var attemptsCount = 3;

            while (attemptsCount > 0)
            {
                var isLastAttempt = (attemptsCount == 1);
                try
                {
                    var header = CreateHeader(Number);

                    var commandResponce = _parser.Parse(await _transport.SendData(header.Format(), token).WithAggregatedExceptions());

                    var receivedHeader = commandResponce.GetHeader();
                    HandleToggleBit(header, receivedHeader);
                    if (!IsCommandAccepted(header, receivedHeader))
                    {
                        if (isLastAttempt)
                            throw new CommandNotAcceptedException();
                    }
                    else if (IsCommandCompleted(commandResponce.Status, isLastAttempt))
                    {
                        var responseBytes = commandResponce.GetCustomData().ToArray();
                        // ToUInt32 reads bytes 0 to 3, so fewer than four bytes cannot be decoded.
                        if (responseBytes.Length < 4)
                            throw new InvalidResponseException();

                        // Uses machine byte order, and any extra bytes are ignored. For example,
                        // 1,0,0,0 gives 1 on a little-endian machine.
                        return BitConverter.ToUInt32(responseBytes, 0);
                    }
                }
                catch (AggregateException ex)
                {
                    // Swallowed only when all flattened inner exceptions are timeouts. Otherwise
                    // Handle rethrows and the method ends.
                    ex.Flatten().Handle(item => item is TimeoutException);
                }

                --attemptsCount;
            }
            // Only reached when the third attempt timed out.
            throw new TimeoutException();
        }

        private static bool IsCommandCompleted(DebugCommandStatus status, bool isLastAttempt)
        {
            switch (status)
            {
                case DebugCommandStatus.Ok:
                    return true;
                // This status throws at once, whereas the other commands here send it to the
                // default branch.
                case DebugCommandStatus.ProgramNotExist:
                case DebugCommandStatus.DeviceWasRestarted:
                case DebugCommandStatus.Unknown:
                    throw new DebugCommandException(status);
                case DebugCommandStatus.CommandNotExecuted:
                    if (isLastAttempt)
                        throw new DebugCommandException(status);
                    break;
                default:
                    throw new NotSupportedException();
            }

            return false;
        }
    }
}
