using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace PostSharp.VisualStudio.Services.Language.CSharp
{
    // The adapter's answer to "is this property automatic", which the field-or-automatic-property filter asks and no
    // copy of the adapter holds: a C# property is automatic when it is neither abstract nor extern and none of its
    // accessors has a body.
    internal partial class CSharpLanguageAdapter
    {
        public override bool HasAutoAccessor( IPropertySymbol propertySymbol, CancellationToken cancellationToken = default )
        {
            if ( propertySymbol.IsAbstract || propertySymbol.IsExtern )
            {
                return false;
            }

            foreach ( var reference in propertySymbol.DeclaringSyntaxReferences )
            {
                if ( reference.GetSyntax( cancellationToken ) is PropertyDeclarationSyntax property
                     && property.ExpressionBody == null && property.AccessorList != null
                     && property.AccessorList.Accessors.All( a => a.Body == null && a.ExpressionBody == null ) )
                {
                    return true;
                }
            }

            return false;
        }
    }
}
