/*
 * Value object for a device's debug details: a version and two buffer sizes. GetEqualityAttributes
 * yields all three, so all three take part in value equality.
 */
using System;
using System.Collections.Generic;
using Jalmenex.General;

namespace Jalmenex.OnlineDebugOpenHost
{
    public sealed class DeviceDebugInfo : ValueObject<DeviceDebugInfo>
    {
        /// <summary>
        /// Private and without an accessor; it is used only for equality.
        /// </summary>
        private readonly Version _version;
        public ushort CommandBufferSize { get; }
        public ushort InputBufferSize { get; }

        public DeviceDebugInfo(Version version, ushort commandBufferSize, ushort inputBufferSize)
        {
            _version = version;
            CommandBufferSize = commandBufferSize;
            InputBufferSize = inputBufferSize;
        }

        protected override IEnumerable<object> GetEqualityAttributes()
        {
            yield return _version;
            yield return CommandBufferSize;
            yield return InputBufferSize;
        }
    }
}
