/*
 * Exception type with the standard constructors plus a serialization constructor; ReadDataCommand
 * throws it when, on the last attempt, the reply header still differs from the header sent.
 */
using System;
using System.Runtime.Serialization;

namespace Jalmenex.OnlineDebugOpenHost
{
    [Serializable]
    public class CommandNotAcceptedException : Exception
    {
        public CommandNotAcceptedException() { }
        public CommandNotAcceptedException(string message) : base(message) { }
        public CommandNotAcceptedException(string message, Exception inner) : base(message, inner) { }
        protected CommandNotAcceptedException(
        System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
