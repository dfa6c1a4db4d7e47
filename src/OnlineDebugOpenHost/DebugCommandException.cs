/*
 * Exception that carries the DebugCommandStatus which ended a debug command. ReadDataCommand
 * throws it for restart or Unknown, and for not-executed or not-ready on the last attempt.
 * CommandStatus exposes the status read-only.
 */
using System;
using System.Runtime.Serialization;
using Jalmenex.OnlineDebugOpenHost.Commands;
using Jalmenex.OnlineDebugOpenHost.Properties;

namespace Jalmenex.OnlineDebugOpenHost
{
    [Serializable]
    public class DebugCommandException : Exception
    {
        private readonly DebugCommandStatus _commandStatus;

        public DebugCommandStatus CommandStatus => _commandStatus;

        /// <summary>
        /// Builds its message by formatting a resource string with the status, then delegates to
        /// the message constructor.
        /// </summary>
        public DebugCommandException(DebugCommandStatus status)
            : this(status, string.Format(Resources.OnlineDubug_CommandNotExecuted, status))
        {
            _commandStatus = status;
        }

        public DebugCommandException(DebugCommandStatus status, string message)
            : base(message)
        {
            _commandStatus = status;
        }

        public DebugCommandException(DebugCommandStatus status, string message, Exception inner)
            : base(message, inner)
        {
            _commandStatus = status;
        }

        protected DebugCommandException(
          SerializationInfo info,
          StreamingContext context)
          : base(info, context) { }
    }
}
