using System;

namespace PostSharp.Aspects
{
    /// <summary>
    /// On a public static parameterless method: the weaver calls it from the module initializer of the assembly,
    /// in the <see cref="Order"/> of the attributes.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class ModuleInitializerAttribute : Attribute
    {
        public ModuleInitializerAttribute( int order )
        {
            this.Order = order;
        }

        public int Order { get; }
    }

    /// <summary>
    /// Passed along the constructors that the weaver adds to types with aspects, to tell the outermost constructor
    /// call (depth zero), which initializes the aspects, from the calls it makes to base constructors.
    /// </summary>
    public readonly struct ConstructorDepth
    {
        private readonly int depth;

        private ConstructorDepth( int depth )
        {
            this.depth = depth;
        }

        public static ConstructorDepth Zero => default;

        public bool IsZero => this.depth == 0;

        /// <summary>
        /// Gets the depth of the constructor that this one calls.
        /// </summary>
        public ConstructorDepth Increment() => new ConstructorDepth( this.depth + 1 );

        public override string ToString() => this.depth.ToString( System.Globalization.CultureInfo.InvariantCulture );
    }
}
