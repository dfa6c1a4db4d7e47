/*
 * Immutable value object that pairs a byte fragment with a ushort offset. Add joins fragments into
 * a new block, and equality covers every data byte plus the offset.
 */
using System.Collections.Generic;
using System.Linq;
using Jalmenex.General;

namespace Jalmenex.OnlineDebugOpenHost
{
    public sealed class FragmentCommandBlock : ValueObject<FragmentCommandBlock>
    {
        private readonly ushort _offset;

        private readonly byte[] _data;

        public ushort Offset => _offset;

        public IEnumerable<byte> GetData()
        {
            return _data;
        }

        public FragmentCommandBlock(IEnumerable<byte> data, ushort offsetUntilEnd)
        {
            // ToArray copies the data, so later changes to the source do not alter the block.
            _data = data.ToArray();
            _offset = offsetUntilEnd;
        }

        protected override IEnumerable<object> GetEqualityAttributes()
        {
            foreach (var b in _data) yield return b;
            yield return _offset;
        }

        /// <summary>
        /// Keeps this block's offset and drops the other's: [1,2] at 10 plus [3] at 4 gives [1,2,3]
        /// at 10.
        /// </summary>
        public FragmentCommandBlock Add(FragmentCommandBlock other)
            => new FragmentCommandBlock(_data.Concat(other._data), _offset);

        public override string ToString()
            => $"{nameof(FragmentCommandBlock)}[Offset={_offset}, DataSize={_data.Length}]";
    }
}
