using System;
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Recording
{
    /// <summary>
    /// Custom attribute that marks methods as starting a recording scope, i.e. bundling all recorded operations into
    /// a single composite operation.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false )]
    [MulticastAttributeUsage( MulticastTargets.Method, Inheritance = MulticastInheritance.Strict, PersistMetaData = true )]
    public sealed class RecordingScopeAttribute : MulticastAttribute
    {


        /// <summary>
        /// Gets the name of the recording scope.
        /// </summary>
        /// <remarks>
        /// The name of the recording scope will be used when attaching a descriptor to
        /// a composite operation.
        /// </remarks>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a <see cref="RecordingScopeOption"/> enumeration value indicating
        /// whether the recording scope is atomic or not.
        /// </summary>
        public RecordingScopeOption Option
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new <see cref="RecordingScopeAttribute"/>.
        /// </summary>
        /// <param name="name">The name of the recording scope.</param>
        /// <param name="option">A <see cref="RecordingScopeOption"/> enumeration value indicating
        ///	whether the recording scope is atomic or not.</param>
        public RecordingScopeAttribute( string name, RecordingScopeOption option = RecordingScopeOption.Default )
        {
            this.Name = name;
            this.Option = option;
        }

        /// <summary>
        /// Initializes a new <see cref="RecordingScopeAttribute"/>.
        /// </summary>
        /// <param name="option">A <see cref="RecordingScopeOption" /> enumeration value indicating
        ///	whether the recording scope is atomic or not.</param>
        public RecordingScopeAttribute( RecordingScopeOption option )
        {
            this.Option = option;
        }

    }
}
