using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Provides information about an <see cref="AspectDependency"/>.
    /// </summary>
    public sealed class AspectDependencyAttributeInfo
    {
        /// <summary>
        /// Internal, so instances are created within this assembly, as the parser's Parse does. No
        /// argument is checked for null.
        /// </summary>
        internal AspectDependencyAttributeInfo(AspectDependency aspectDependency, Aspects.Dependencies.AspectDependencyTarget target, ITypeSignature targetType)
        {
            this.AspectDependency = aspectDependency;
            this.Target = target;
            this.TargetType = targetType;
        }

        /// <summary>
        /// Gets information about the parsed attribute.
        /// </summary>
        public AspectDependency AspectDependency { get; private set; }

        /// <summary>
        /// Gets the target of the dependency.
        /// </summary>
        public Aspects.Dependencies.AspectDependencyTarget Target { get; private set; }

        /// <summary>
        /// Gets the type named by the <c>TargetType</c> argument of the attribute, or <c>null</c>.
        /// </summary>
        public ITypeSignature TargetType { get; private set; }
    }
}
