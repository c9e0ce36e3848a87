/*
 * User-level exception type with the four usual constructors. It is marked Serializable and has a
 * serialization constructor, so instances can be serialized and restored.
 */
namespace PostSharp.Sdk.CodeModel
{
    using PostSharp.Sdk.Extensibility;
    using System.Runtime.Serialization;
    using System;

    // Exception thrown by the worked if an exception was thrown by an attribute's constructor.
    [Serializable]
    public class CustomAttributeConstructorException : UserException
    {
        public CustomAttributeConstructorException()
        {
        }
        public CustomAttributeConstructorException(string message)
            : base(message)
        {
        }
        public CustomAttributeConstructorException(string message, Exception inner)
            : base(message, inner)
        {
        }
        /// <summary>
        /// Binary serialization calls this constructor to rebuild the exception, and the base
        /// restores the stored state.
        /// </summary>
        protected CustomAttributeConstructorException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
