using System;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Adapter between a MethodDef (the current implementation of a virtual method) and the method that 
    /// it actually implements (not necessary the parent class).
    /// </summary>
    public sealed class MethodImplementationDeclaration : MetadataDeclaration
    {
        /// <summary>
        /// Gets the <see cref="MethodDefDeclaration"/> that declares this method implementation;
        /// </summary>
        public MethodDefDeclaration DeclaringMethod
        {
            get
            {
                // The cast assumes the parent is always a MethodDefDeclaration; any other parent
                // throws InvalidCastException here and in ParentMember and ParentType.
                return (MethodDefDeclaration) this.Parent;
            }
        }


        /// <summary>
        /// Gets or sets the <see cref="IMethod"/> method actually implemented by the current one.
        /// </summary>
        public IMethod ImplementedMethod
        {
            get { return implementedMethod; }
            set { implementedMethod = value; }
        }

        /// <inheritdoc />
        public override IMember ParentMember
        {
            get { return DeclaringMethod; }
        }

        /// <inheritdoc />
        public override IType ParentType
        {
            get { return DeclaringMethod.DeclaringType; }
        }


        /// <inheritdoc/>
        public override TokenType GetTokenType()
        {
            return TokenType.MethodImpl;
        }

        internal override object GetReflectionObjectCore(Type[] typeArguments, Type[] methodArguments, BindingOptions options)
        {
            // A MethodImpl row cannot be bound to a reflection object, so every caller gets
            // NotSupportedException.
            throw new NotSupportedException();
        }

        internal void CountRows(MetadataTableRowCounter counter)
        {
            // Each declaration accounts for exactly one row of the MethodImpl table.
            counter.AddRows(MetadataTableKind.MethodImpl, 1);
        }

        private IMethod implementedMethod;
    }
}
