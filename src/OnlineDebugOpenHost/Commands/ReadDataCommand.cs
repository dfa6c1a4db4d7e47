/*
 * Polls the device for data. Each attempt sends a one-byte header and parses the reply, then
 * returns the payload, retries after that attempt's delay, or throws. There is one attempt per
 * timeout from the provider, and the header's toggle bit depends on earlier exchanges through
 * ToggleBitManager.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmenex.OnlineDebugOpenHost.Commands
{
    public sealed class ReadDataCommand : BaseDebugCommand
    {
        public const byte Number = 0x06;

        private readonly IDebuggingTransport _transportProtocol;
        private readonly ICommandResponceParser _parser;

        public ReadDataCommand(IDebuggingTransport transportProtocol, ICommandResponceParser parser)
        {
            _transportProtocol = transportProtocol;
            _parser = parser;
        }

        public async Task<(byte, ushort, byte[])> Execute(IAttemptTimeoutProvider attemptTimeoutProvider,
                                                          CancellationToken token)
        {
            var timeouts = attemptTimeoutProvider.GetTimeoutBetweenAttempts().ToList();
            for (int i = 0; i < timeouts.Count; i++)
            {
                var isLast = i == timeouts.Count - 1;
                try
                {
                    var currentHeader = CreateHeader(Number);
                    // The aggregated awaiter makes a failed send surface as an AggregateException,
                    // which the catch below filters.
                    var response = await _transportProtocol.SendData(currentHeader.Format(), token)
                                                           .WithAggregatedExceptions();
                    var parsedResponse = _parser.Parse(response);
                    var fromResponse = parsedResponse.GetHeader();

                    // This runs before the acceptance check, but it flips only the global bit, so
                    // currentHeader is still the one sent.
                    HandleToggleBit(currentHeader, fromResponse);
                    if (!IsCommandAccepted(currentHeader, fromResponse))
                    {
                        // On earlier attempts a mismatch is not an error: the loop delays and
                        // resends.
                        if (isLast)
                            throw new CommandNotAcceptedException();
                    }
                    else if (IsCommandCompleted(parsedResponse.Status, isLast))
                    {
                        var responseBytes = parsedResponse.GetCustomData().ToArray();
                        // The payload needs at least three bytes. Byte 0 comes first, then a
                        // ushort from bytes 1–2 in BitConverter's platform byte order, then the
                        // rest: 05 10 00 AA gives (5, 16, [AA]) on a little-endian machine.
                        return responseBytes.Length < 3
                            ? throw new InvalidResponseException()
                            : (responseBytes[0], BitConverter.ToUInt16(responseBytes, 1), responseBytes.Skip(3).ToArray());
                    }
                }
                catch (AggregateException ex)
                {
                    // The failure is swallowed and the attempt retried only if every flattened
                    // inner exception is a TimeoutException; otherwise the others are rethrown.
                    ex.Flatten().Handle(item => item is TimeoutException);
                }

                // чтобы не тупить вхолостую на последней возможности отправить пакет данных
                // перенесли таймаут между попытками в конец итерации
                
                await TaskEx.Delay(timeouts[i], token);
            }

            // Reached when no attempt completed, including when no timeouts are supplied.
            throw new TimeoutException();
        }

        /// <summary>
        /// Ok ends polling and restart or Unknown throws. Not-executed or not-ready retries until
        /// the last attempt, and any unnamed value throws NotSupportedException.
        /// </summary>
        private static bool IsCommandCompleted(DebugCommandStatus status, bool isLastAttempt)
        {
            switch (status)
            {
                case DebugCommandStatus.Ok:
                    return true;
                case DebugCommandStatus.DeviceWasRestarted:
                case DebugCommandStatus.Unknown:
                    throw new DebugCommandException(status);
                case DebugCommandStatus.CommandNotExecuted:
                case DebugCommandStatus.DataNotReady:
                    if (isLastAttempt) throw new DebugCommandException(status);
                    break;
                default:
                    throw new NotSupportedException();
            }

            return false;
        }
    }
}
