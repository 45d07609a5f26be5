/*
 * Exception raised for node failures. The params overload runs the message through string.Format,
 * and a single Exception argument selects the inner-exception overload.
 */
using System;
using System.Runtime.Serialization;

namespace GARSANO.LimmaNode
{
    [Serializable]
    public class LimmaNodeException : Exception
    {
        public LimmaNodeException() { }
        public LimmaNodeException(string message) : base(message) { }
        public LimmaNodeException(string message, params object[] args) : base(string.Format(message, args)) { }
        public LimmaNodeException(string message, Exception inner) : base(message, inner) { }
        protected LimmaNodeException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
