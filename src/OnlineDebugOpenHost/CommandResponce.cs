/*
 * A parsed device reply holding the echoed command number, the toggle bit, the status as
 * DebugCommandStatus, and the payload after the header bytes. GetHeader rebuilds a Header so it
 * can be compared with the header that was sent.
 */
using System;
using System.Collections.Generic;
using Jalmenex.OnlineDebugOpenHost.Commands;

namespace Jalmenex.OnlineDebugOpenHost
{
    public struct CommandResponce
    {
        private readonly byte _commandNumber;
        private readonly bool _toggleBit;
        private readonly byte[] _customData;

        public DebugCommandStatus Status { get; }

        public CommandResponce(byte commandNumber, bool toggleBit, byte status, byte[] customData)
        {
            _commandNumber = commandNumber;
            _toggleBit = toggleBit;
            // Enum.ToObject accepts any byte, so an undefined status gives an unnamed enum value
            // rather than an exception.
            Status = (DebugCommandStatus)Enum.ToObject(typeof(DebugCommandStatus), status);
            _customData = customData;
        }

        public IEnumerable<byte> GetCustomData()
        {
            return _customData;
        }

        public Header GetHeader()
        {
            return new Header(_commandNumber, _toggleBit);
        }
    }
}
