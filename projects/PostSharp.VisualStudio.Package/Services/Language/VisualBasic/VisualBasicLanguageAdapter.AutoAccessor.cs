using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace PostSharp.VisualStudio.Services.Language.VisualBasic
{
    // The adapter's answer to "is this property automatic", which the field-or-automatic-property filter asks and no
    // copy of the adapter holds: a Visual Basic property is automatic when it is not MustOverride and its statement
    // stands alone, outside a Property ... End Property block.
    internal partial class VisualBasicLanguageAdapter
    {
        public override bool HasAutoAccessor( IPropertySymbol propertySymbol, CancellationToken cancellationToken = default )
        {
            if ( propertySymbol.IsAbstract )
            {
                return false;
            }

            foreach ( var reference in propertySymbol.DeclaringSyntaxReferences )
            {
                if ( reference.GetSyntax( cancellationToken ) is PropertyStatementSyntax property && !(property.Parent is PropertyBlockSyntax) )
                {
                    return true;
                }
            }

            return false;
        }
    }
}
