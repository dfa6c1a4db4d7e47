/*
 * Thrown when a reply is too short: under two bytes when parsed, or a payload under three bytes in
 * ReadDataCommand.
 */
using System;
using System.Runtime.Serialization;

namespace Jalmenex.OnlineDebugOpenHost
{
    [Serializable]
    public class InvalidResponseException : Exception
    {
        public InvalidResponseException() { }
        public InvalidResponseException(string message) : base(message) { }
        public InvalidResponseException(string message, Exception inner) : base(message, inner) { }
        protected InvalidResponseException(
          SerializationInfo info,
          StreamingContext context) : base(info, context) { }
    }
}
