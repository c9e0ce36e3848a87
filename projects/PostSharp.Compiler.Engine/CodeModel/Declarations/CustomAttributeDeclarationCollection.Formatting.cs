using System;
using System.Text;

namespace PostSharp.Sdk.CodeModel.Collections
{
    // The lookup by type name that 100's compiler adapters and compiler-generated detection call: attributes that a
    // compiler embeds in each assembly (IsReadOnlyAttribute, IsByRefLikeAttribute …) are found whatever assembly
    // declares them.
    public sealed partial class CustomAttributeDeclarationCollection
    {
        /// <summary>
        /// Gets the first custom attribute whose type has a given full name (<c>Ns.Outer+Inner</c>), declared in any
        /// assembly; <c>null</c> when there is none.
        /// </summary>
        public CustomAttributeDeclaration GetOneByType( string typeName )
        {
            foreach ( CustomAttributeDeclaration attribute in this.ToArray() )
            {
                ITypeSignature attributeType = attribute.Constructor?.DeclaringType;
                if ( attributeType == null )
                    continue;

                StringBuilder name = new StringBuilder();
                attributeType.WriteReflectionName( name, ReflectionNameOptions.None );

                if ( string.Equals( name.ToString(), typeName, StringComparison.Ordinal ) )
                    return attribute;
            }

            return null;
        }
    }
}
