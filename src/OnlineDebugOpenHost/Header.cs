/*
 * Value object for the one-byte command header, made of a seven-bit command number and the toggle
 * bit. Equality covers both fields, while the Verify methods compare one field each.
 */
using System;
using System.Collections.Generic;
using Jalmenex.General;

namespace Jalmenex.OnlineDebugOpenHost
{
    public sealed class Header : ValueObject<Header>
    {
        private readonly byte _commandNumber;
        private readonly bool _toggleBit;

        public Header(byte commandNumber, bool toggleBit)
        {
            // Numbers above 127 would not fit in the seven bits left beside the toggle bit.
            if (commandNumber > 127) throw new InvalidOperationException();

            _commandNumber = commandNumber;
            _toggleBit = toggleBit;
        }

        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return _commandNumber;
            yield return _toggleBit;
        }

        public IEnumerable<byte> Format()
        {
            // Command 6 with the toggle set formats as 0x0D; CommandResponceParser reverses this
            // packing.
            yield return (byte)(_commandNumber << 1 | (_toggleBit ? 1 : 0));
        }

        public bool VerifyCommandNumber(Header other)
        {
            return _commandNumber == other._commandNumber;
        }

        public bool VerifyToggleBit(Header other)
        {
            return _toggleBit == other._toggleBit;
        }
    }
}
