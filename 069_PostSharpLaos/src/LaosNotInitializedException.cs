using System;
using System.Runtime.Serialization;
using PostSharp.Extensibility;

namespace PostSharp.Laos
{
    /// <summary>
    /// Exception used to halt the program in abnormal condition.
    /// </summary>
    [Serializable]
    [Obsolete( "This class has been deprecated and has no equivalent in PostSharp.Aspects.", true )]
    public class LaosNotInitializedException : Exception
    {
        /// <summary>
        /// Throws a <see cref="LaosNotInitializedException"/>.
        /// </summary>
        public static void Throw()
        {
            // This raises NotSupportedException, not LaosNotInitializedException. A catch clause
            // that filters on this type never sees the exception thrown here.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Initializes a new <see cref="LaosNotInitializedException"/>.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected LaosNotInitializedException( SerializationInfo info, StreamingContext context )
            : base( info, context )
        {

        }
    }
}
