using System;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Checks the objects that woven code is to receive as metadata (reflection objects loaded at run time).
    /// </summary>
    internal static class SerializationServices
    {
        /// <summary>
        /// The reason why a metadata object cannot be loaded at run time (no <see cref="ReflectionObjectBuilder"/>
        /// loads objects of its kind), or <c>null</c> when it can.
        /// </summary>
        public static Exception GetSerializationException( object metadata )
        {
            if ( metadata == null )
            {
                return new ArgumentNullException( nameof(metadata) );
            }

            try
            {
                ReflectionObjectBuilder.GetBuilder( metadata.GetType() );
                return null;
            }
            catch ( ReflectionObjectBuilderException e )
            {
                return e;
            }
        }
    }
}
