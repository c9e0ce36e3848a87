using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;


namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Represents information about a derived subclass (or child class) of a class (or parent class).
    /// </summary>
    public sealed class DerivedTypeInfo : IEquatable<DerivedTypeInfo>
    {
        readonly int hashCode;

        internal DerivedTypeInfo( TypeDefDeclaration parentType, TypeDefDeclaration childType, GenericMap genericMap )
        {
            this.ParentType = parentType;
            this.ChildType = childType;
            this.GenericMapToParent = genericMap;
            this.hashCode = HashCodeHelper.CombineHashCodes( childType.GetHashCode(),
                                                             GenericMapComparer.GetInstance().GetHashCode( genericMap ) );
        }

        /// <summary>
        /// Gets a <see cref="TypeDefDeclaration"/> declaration representing the parent type.
        /// </summary>
        public TypeDefDeclaration ParentType { get; private set; }

        /// <summary>
        /// Gets a <see cref="TypeDefDeclaration"/> declaration representing the child type.
        /// </summary>
        public TypeDefDeclaration ChildType { get; private set; }

        /// <summary>
        /// Gets a <see cref="GenericMap"/> representing the state of the generic parameters
        /// of the child type when assigned to the generic parameters on the parent type.
        /// </summary>
        public GenericMap GenericMapToParent { get; private set; }

        /// <summary>
        /// Determines if two <see cref="DerivedTypeInfo"/> are equal.
        /// </summary>
        public bool Equals( DerivedTypeInfo other )
        {
            if ( other == null )
                return false;

            // Hash code must be equal.
            if ( other.hashCode != this.hashCode )
                return false;

            // The child type must be equal, as conflicting definitions are not permitted.
            if ( !ReferenceEquals( other.ChildType, this.ChildType ) )
                return false;

            // Generic maps must be equal.
            return GenericMapComparer.GetInstance().Equals( other.GenericMapToParent, this.GenericMapToParent );
        }

        /// <summary>
        /// Determines if two <see cref="DerivedTypeInfo"/> are equal.
        /// </summary>
        public override bool Equals( object obj )
        {
            var other = obj as DerivedTypeInfo;
            if ( other != null )
                return this.Equals( other );
            else
                return false;
        }

        /// <summary>
        /// Gets a hash code for the current <see cref="DerivedTypeInfo"/>.
        /// </summary>
        public override int GetHashCode()
        {
            return this.hashCode;
        }
    }
}
