using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services
{
    // The two helpers of the Roslyn filter evaluator that no copy of it holds (the older Roslyn evaluator of 038
    // calls them too), ported from the rules of the code-model evaluator of 095 (DteQuickActionContextEvaluator) to
    // Roslyn symbols:
    // - a type is assignable to one of the named types when one of its base types or interfaces is named, and, with
    //   base types checked, when a base type is assignable to one of them; names are "Namespace.MetadataName", as the
    //   location-type filter compares them;
    // - a declaration has one of the named custom attributes when it carries it, when its type is inherited from a
    //   class that has it (inherited filters), when its declaring type has it (multicast filters), or when the
    //   weaver's symbol file says that an advice of one of these aspects applies to it (filters using aspect
    //   references).
    internal partial class RoslynQuickActionFilterEvaluator
    {
        private static string GetTypeName( ITypeSymbol type )
            => type.ContainingNamespace == null || type.ContainingNamespace.IsGlobalNamespace
                   ? type.MetadataName
                   : type.ContainingNamespace + "." + type.MetadataName;

        private static bool IsAssignableTo( ITypeSymbol sourceType, ISet<string> targetTypes, bool checkBaseTypes )
        {
            if ( sourceType.BaseType != null && targetTypes.Contains( GetTypeName( sourceType.BaseType ) ) )
            {
                return true;
            }

            if ( sourceType.Interfaces.Any( i => targetTypes.Contains( GetTypeName( i ) ) ) )
            {
                return true;
            }

            if ( checkBaseTypes && sourceType.BaseType != null && IsAssignableTo( sourceType.BaseType, targetTypes, true ) )
            {
                return true;
            }

            return false;
        }

        private ValueTask<bool> CheckCustomAttributesAsync( ISymbol symbol, CustomAttributeFilter filter, RoslynContext context,
                                                          CancellationToken cancellationToken )
        {
            if ( symbol is INamedTypeSymbol type )
            {
                return new ValueTask<bool>( this.CheckTypeCustomAttributes( type, filter, context, cancellationToken ) );
            }

            return new ValueTask<bool>( this.CheckCustomAttributes( symbol, filter, context, cancellationToken ) );
        }

        private bool CheckTypeCustomAttributes( INamedTypeSymbol type, CustomAttributeFilter filter, RoslynContext context, CancellationToken cancellationToken )
        {
            if ( this.CheckCustomAttributes( type, filter, context, cancellationToken ) )
            {
                return true;
            }

            if ( filter.Inherited && type.TypeKind == TypeKind.Class && type.BaseType != null
                 && this.CheckTypeCustomAttributes( type.BaseType, filter, context, cancellationToken ) )
            {
                return true;
            }

            return false;
        }

        private bool CheckCustomAttributes( ISymbol symbol, CustomAttributeFilter filter, RoslynContext context, CancellationToken cancellationToken )
        {
            if ( symbol.Kind == SymbolKind.Namespace )
            {
                return false;
            }

            foreach ( var attribute in symbol.GetAttributes() )
            {
                cancellationToken.ThrowIfCancellationRequested();

                if ( attribute.AttributeClass != null && filter.CustomAttributes.Contains( GetTypeName( attribute.AttributeClass ) ) )
                {
                    return true;
                }
            }

            if ( filter.Multicast && symbol.ContainingType != null
                 && this.CheckCustomAttributes( symbol.ContainingType, filter, context, cancellationToken ) )
            {
                return true;
            }

            if ( filter.UseAspectReferences && context.Solution != null && symbol.ContainingAssembly != null )
            {
                var projectId = this.FindProjectId( symbol.ContainingAssembly, context );
                var visitor = new DeclarationInfoNameSymbolVisitor();
                visitor.Visit( symbol );

                var aspectReferences = context.Solution.FindAspectReferences( projectId, visitor.ToString() );
                if ( aspectReferences != null &&
                     aspectReferences.Any( reference => reference.AdviceDeclaration != null && filter.CustomAttributes.Contains( reference.AdviceDeclaration.FullName ) ) )
                {
                    return true;
                }
            }

            return false;
        }
    }
}
