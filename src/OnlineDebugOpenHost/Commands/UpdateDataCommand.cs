/*
 * Sends command number 5 and retries with pauses. The supplied provider sets both the number of
 * attempts and each pause. Every attempt sends a fresh header, parses the reply and checks the
 * header and status. Retryable outcomes are a swallowed timeout, a rejected header or
 * CommandNotExecuted before the last attempt, and each is followed by a delay from the list.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmenex.OnlineDebugOpenHost.Commands
{
    public sealed class UpdateDataCommand : BaseDebugCommand
    {
        public const byte Number = 5;

        private readonly IDebuggingTransport _transportProtocol;
        private readonly ICommandResponceParser _parser;

        public UpdateDataCommand(IDebuggingTransport transportProtocol, ICommandResponceParser parser)
        {
            _transportProtocol = transportProtocol;
            _parser = parser;
        }

        public async Task Execute(IAttemptTimeoutProvider attemptTimeoutProvider, CancellationToken token)
        {
            // The list is materialised once so its count can set the attempt limit and its entries
            // can be indexed. An empty sequence means no request is sent and TimeoutException is
            // thrown straight away.
            var timeouts = attemptTimeoutProvider.GetTimeoutBetweenAttempts().ToList();
            var attemptsCount = timeouts.Count;

            var currentIndex = 0;
            for (; attemptsCount > 0; --attemptsCount, ++currentIndex)
            {
                try
                {
                    var header = CreateHeader(Number);

                    var commandResponce =
                        _parser.Parse(await _transportProtocol.SendData(header.Format(), token).WithAggregatedExceptions());

                    var receivedHeader = commandResponce.GetHeader();
                    HandleToggleBit(header, receivedHeader);

                    // Computed after the send, but attemptsCount only changes at the loop step, so
                    // the value matches the start of the iteration.
                    var isLastAttempt = (attemptsCount == 1);
                    if (!IsCommandAccepted(header, receivedHeader))
                    {
                        if (isLastAttempt)
                            throw new CommandNotAcceptedException();
                    }
                    else if (IsCommandCompleted(commandResponce.Status, isLastAttempt))
                        return;
                }
                catch (AggregateException ex)
                {
                    ex.Flatten().Handle(item => item is TimeoutException);
                }

                // The pause follows each attempt that neither returns nor throws, including the
                // last. With timeouts a and b, the order is attempt, wait a, attempt, wait b, then
                // TimeoutException.
                await TaskEx.Delay(timeouts[currentIndex]);
            }
            throw new TimeoutException();
        }

        private static bool IsCommandCompleted(DebugCommandStatus status, bool isLastAttempt)
        {
            switch (status)
            {
                case DebugCommandStatus.Ok:
                    return true;
                case DebugCommandStatus.CommandNotExecuted:
                    if (isLastAttempt)
                        throw new DebugCommandException(status);
                    break;
                case DebugCommandStatus.DeviceWasRestarted:
                case DebugCommandStatus.Unknown:
                    throw new DebugCommandException(status);
                default:
                    throw new NotSupportedException();
            }

            return false;
        }
    }
}
