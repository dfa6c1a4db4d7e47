/*
 * Sends command number 8 to run the program and waits for an Ok status, trying up to three times.
 * Each attempt builds a fresh header, sends it, parses the reply and checks it. A timeout, an
 * unaccepted header or CommandNotExecuted leads to another attempt, though on the last attempt the
 * latter two throw. No data is read from the reply beyond its status.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmenex.OnlineDebugOpenHost.Commands
{
    public sealed class RunProgramCommand : BaseDebugCommand
    {
        public const byte Number = 8;

        private readonly IDebuggingTransport _transport;
        private readonly ICommandResponceParser _parser;

        public RunProgramCommand(IDebuggingTransport transport, ICommandResponceParser parser)
        {
            _transport = transport;
            _parser = parser;
        }

        public async Task Execute(CancellationToken token)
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
                    // An unaccepted header is ignored on the first two attempts, and the loop
                    // simply tries again.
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
                    // Only timeouts are absorbed here. CommandNotAcceptedException and
                    // DebugCommandException are not AggregateExceptions, so they leave the method
                    // directly.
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
