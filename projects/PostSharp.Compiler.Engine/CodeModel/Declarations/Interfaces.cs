using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A declaration of the code model (an element that belongs to a module).
    /// </summary>
    public interface IDeclaration : IElement, IModuleElement
    {
    }

    /// <summary>
    /// A metadata declaration that has a name.
    /// </summary>
    public interface INamedMetadataDeclaration : IMetadataDeclaration, INamed
    {
    }

    /// <summary>
    /// An element with a position among its siblings (parameters, generic parameters).
    /// </summary>
    public interface IPositioned
    {
        int Ordinal { get; }
    }

    /// <summary>
    /// A declaration that stands for a type signature (type definitions, references and specifications).
    /// </summary>
    public interface ITypeSignatureDeclaration : ITypeSignature, IMetadataDeclaration
    {
    }

    /// <summary>
    /// A field definition, reference or generic instance.
    /// </summary>
    public interface IField : IMember, IGeneric
    {
        ITypeSignature FieldType { get; }

        FieldAttributes Attributes { get; }

        FieldDefDeclaration GetFieldDefinition( BindingOptions bindingOptions = BindingOptions.Default );

        IField TranslateField( ModuleDeclaration targetModule );
    }

    /// <summary>
    /// Called for each item a visitable element holds in a role.
    /// </summary>
    public delegate void Visitor<T>( IVisitable<T> owner, string role, T item );

    /// <summary>
    /// An element whose items of type <typeparamref name="T"/> can be visited (a type signature and the signatures it
    /// holds).
    /// </summary>
    public interface IVisitable<T>
    {
        void Visit( string role, Visitor<T> visitor );
    }

    /// <summary>
    /// Identifies a kind of tag that code-model declarations hold (<see cref="ITaggable"/>).
    /// </summary>
    public sealed class TagId : IEquatable<TagId>
    {
        private static readonly Dictionary<Guid, TagId> registered = new Dictionary<Guid, TagId>();
        private static int nextIndex;

        private TagId( Guid guid, int index )
        {
            this.Guid = guid;
            this.Index = index;
        }

        public Guid Guid { get; }

        internal int Index { get; }

        /// <summary>
        /// Gets the tag identifier of a GUID string; the same string gives the same identifier.
        /// </summary>
        public static TagId Register( string guid )
        {
            Guid key = new Guid( guid );
            lock ( registered )
            {
                if ( !registered.TryGetValue( key, out TagId tagId ) )
                {
                    tagId = new TagId( key, nextIndex++ );
                    registered.Add( key, tagId );
                }

                return tagId;
            }
        }

        public bool Equals( TagId other ) => other != null && other.Guid == this.Guid;

        public override bool Equals( object obj ) => this.Equals( obj as TagId );

        public override int GetHashCode() => this.Guid.GetHashCode();

        public override string ToString() => this.Guid.ToString();
    }
}
