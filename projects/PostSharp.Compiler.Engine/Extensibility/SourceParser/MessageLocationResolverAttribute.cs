using System;

namespace PostSharp.Sdk.Extensibility.SourceParser
{
    /// <summary>
    /// Names, on an assembly, the type that resolves the locations of messages in source code (an
    /// <c>IMessageLocationResolver</c> with a public constructor taking the <see cref="Project"/>), which
    /// <c>MessageLocationResolverTask</c> creates.
    /// </summary>
    [AttributeUsage( AttributeTargets.Assembly )]
    public sealed class MessageLocationResolverAttribute : Attribute
    {
        public MessageLocationResolverAttribute( Type type )
        {
            this.Type = type;
        }

        public Type Type { get; }
    }
}
