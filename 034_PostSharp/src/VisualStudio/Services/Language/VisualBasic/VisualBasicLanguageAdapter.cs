/*
 * Adapts the shared Roslyn language services to Visual Basic syntax. It maps VB node kinds to code
 * element kinds and hands node lookups, symbol resolution, naming and element collection to helper
 * instances held in static fields, which every call reuses. It also picks a rewriter for each
 * supported enhancement spec. A single static Instance is exposed. The extension class answers
 * structural questions by inspecting the block node that wraps a statement, because a VB type,
 * property or event statement is only the header of its block, and its constructors and accessors
 * are siblings inside that block.
 */
#nullable enable
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;
using PostSharp.Patterns;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Editor.Highlighting;
using PostSharp.VisualStudio.Services.Language.TransformationSpecs;
using PostSharp.VisualStudio.Services.QuickAction.Rewriters.VisualBasic;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Language.VisualBasic
{
    [Immutable]
    internal partial class VisualBasicLanguageAdapter : RoslynLanguageAdapter
    {
        /// <summary>
        /// Matches names that begin with an underscore followed by word characters, e.g. "_Count"
        /// matches and captures "Count"; GetDisplayDeclarationKind uses it to show such fields as
        /// properties.
        /// </summary>
        private static readonly Regex propertyBackingFieldRegex = new Regex( @"^_(?<property>\w+)" );

        /// <summary>
        /// This visitor and the two helpers below are created once and shared by every call on the
        /// adapter.
        /// </summary>
        private static readonly VisualBasicDeclaringNodeVisitor declaringNodeVisitor = new VisualBasicDeclaringNodeVisitor();

        private static readonly VisualBasicIdentifierLocationVisitor identifierLocationVisitor = new VisualBasicIdentifierLocationVisitor();

        private static readonly VisualBasicSyntaxNodeIdentifierFactory syntaxNodeIdentificationFactory = new VisualBasicSyntaxNodeIdentifierFactory();

        /// <summary>
        /// Shared instance; callers use this rather than constructing the adapter.
        /// </summary>
        public static readonly VisualBasicLanguageAdapter Instance = new VisualBasicLanguageAdapter();

        public override string LanguageName => "Visual Basic";

        public string LanguageGuid => "B5E9BD33-6D3E-4B5D-925E-8A43B79820B4";

        public override string SourceCodeFileExtension => "vb";

        public override string GetClassViewName( DeclarationInfo declaration, ClassViewNameOptions options )
        {
            // A new name builder is created for each call, so no builder state carries over
            // between declarations.
            VisualBasicClassViewNameBuilder builder = new VisualBasicClassViewNameBuilder();
            var stringBuilder = new System.Text.StringBuilder();
            builder.BuildClassViewName( stringBuilder, declaration, options );

            return stringBuilder.ToString();
        }

        public override SyntaxNode? GetDeclaringNode( SyntaxNode node )
            => declaringNodeVisitor.Visit( node );

        public override Location? GetIdentifierLocation( SyntaxNode node )
            => identifierLocationVisitor.Visit( node );

        public override void PopulateEnhanceCodeElements( SyntaxNode root, SemanticModel semanticModel, RoslynEnhancedCodeElementsBuilder builder, CancellationToken cancellationToken )
            => new VisualBasicEnhancedCodeElementsSyntaxWalker( semanticModel, builder, cancellationToken ).Visit( root );

        public override SyntaxNodeIdentifier GetIdentifier( SyntaxNode node )
            => syntaxNodeIdentificationFactory.Create( node );

        /// <summary>
        /// Any declaration whose Kind is Field must be a FieldDeclarationInfo, or the cast throws.
        /// For example, a field named "_Count" is reported as Property, while "count" stays Field.
        /// </summary>
        public override DeclarationKind GetDisplayDeclarationKind( DeclarationInfo declaration )
            => declaration.Kind == DeclarationKind.Field && VisualBasicLanguageAdapter.propertyBackingFieldRegex.IsMatch( ((FieldDeclarationInfo) declaration).MemberName )
                ? DeclarationKind.Property
                : declaration.Kind;

        /// <summary>
        /// Only two spec types are handled; any other spec throws AssertionFailedException. The
        /// attribute enhancer is constructed directly, while the child-field enhancer is created
        /// asynchronously and awaited, honouring the cancellation token.
        /// </summary>
        public override async ValueTask<ICodeEnhancer> GetRewriterAsync( ICodeEnhancementSpec spec, CancellationToken cancellationToken )
        {
            switch ( spec )
            {
                case AddCustomAttributeSpec addAttributeSpec:
                    return new VisualBasicAddCustomAttributeEnhancer( addAttributeSpec );

                case ChangeChildFieldTypeEnhancementSpec childFieldSpec:
                    return await VisualBasicChildFieldTypeEnhancer.CreateAsync( childFieldSpec, cancellationToken );

                default:
                    throw new AssertionFailedException();
            }
        }

        /// <summary>
        /// Maps statement headers rather than blocks, so a ClassBlock node yields Unknown while its
        /// ClassStatement yields Type. Both FieldDeclaration and VariableDeclarator map to Member,
        /// because one field declaration can declare several variables. Accessor statements also
        /// count as members.
        /// </summary>
        public override CodeElementKind ToCodeElementKind( SyntaxNode node ) =>
            node.Kind() switch
            {
                SyntaxKind.NamespaceStatement => CodeElementKind.Namespace,
                SyntaxKind.ClassStatement or SyntaxKind.ModuleStatement or SyntaxKind.InterfaceStatement or SyntaxKind.StructureStatement or SyntaxKind.EnumStatement
                    or SyntaxKind.DelegateSubStatement or SyntaxKind.DelegateFunctionStatement => CodeElementKind.Type,
                SyntaxKind.EnumMemberDeclaration or SyntaxKind.SubStatement or SyntaxKind.FunctionStatement or SyntaxKind.SubNewStatement or SyntaxKind.EventStatement or
                    SyntaxKind.OperatorStatement or SyntaxKind.PropertyStatement or SyntaxKind.GetAccessorStatement or SyntaxKind.SetAccessorStatement or
                    SyntaxKind.AddHandlerAccessorStatement or SyntaxKind.RemoveHandlerAccessorStatement or SyntaxKind.FieldDeclaration or
                    SyntaxKind.VariableDeclarator => CodeElementKind.Member,
                SyntaxKind.Parameter => CodeElementKind.Parameter,
                _ => CodeElementKind.Unknown,
            };

        /// <summary>
        /// True only for the InterfaceStatement header, not for the enclosing InterfaceBlock.
        /// </summary>
        public override bool IsInterface( SyntaxNode node ) => node.IsKind( SyntaxKind.InterfaceStatement );

        public override ISymbol? ToSymbol( SyntaxNode node, SemanticModel semanticModel, bool findSymbolInAncestors, CancellationToken cancellationToken = default )
            => VisualBasicSyntaxNodeToSymbolConverter.ToSymbol( node, semanticModel, findSymbolInAncestors, cancellationToken );

        /// <summary>
        /// The suffix check ignores case, so "Form1.G.VB" and "x.g.i.vb" are both treated as
        /// generated.
        /// </summary>
        public override bool IsGeneratedFile( string filePath )
            => filePath.EndsWith( ".g.vb", StringComparison.OrdinalIgnoreCase ) || filePath.EndsWith( ".g.i.vb", StringComparison.OrdinalIgnoreCase );
    }

    public static class VisualBasicSyntaxNodeExtensions
    {
        #region HasNonDefaultConstructor
        /// <summary>
        /// True only when the statement sits in a ClassBlockSyntax that contains at least one
        /// constructor block; a Sub New without parameters also counts. For structures and modules
        /// the parent is not a ClassBlock, so the result is false.
        /// </summary>
        public static bool HasNonDefaultConstructor( this TypeStatementSyntax node )
        {
            return node.Parent is ClassBlockSyntax parent
                && parent.ChildNodes().OfType<ConstructorBlockSyntax>().Any();
        }
        #endregion

        #region HasAccessor
        /// <summary>
        /// Looks for sibling accessor blocks in the property block and compares each accessor
        /// keyword's text without regard to case. A property statement with no PropertyBlock
        /// parent, such as an auto-property, returns false.
        /// </summary>
        public static bool HasAccessor( this PropertyStatementSyntax node, string accessorName )
        {
            return node.Parent is PropertyBlockSyntax parent
                   && parent.ChildNodes().OfType<AccessorBlockSyntax>()
                            .Where( x => x.AccessorStatement.AccessorKeyword.ToString().Equals( accessorName, StringComparison.OrdinalIgnoreCase ) )
                            .Any();
        }

        /// <summary>
        /// Same check as for properties, applied to the accessor blocks of a custom event block; a
        /// plain event statement without a block returns false.
        /// </summary>
        public static bool HasAccessor( this EventStatementSyntax node, string accessorName )
        {
            return node.Parent is EventBlockSyntax parent
                   && parent.ChildNodes().OfType<AccessorBlockSyntax>()
                            .Where( x => x.AccessorStatement.AccessorKeyword.ToString().Equals( accessorName, StringComparison.OrdinalIgnoreCase ) )
                            .Any();
        }

        /// <summary>
        /// "Get" matches the keyword text of the getter's accessor statement.
        /// </summary>
        public static bool HasGetter( this PropertyStatementSyntax node )
        {
            return node.HasAccessor( "Get" );
        }

        public static bool HasSetter( this PropertyStatementSyntax node )
        {
            return node.HasAccessor( "Set" );
        }

        /// <summary>
        /// "AddHandler", "RemoveHandler" and "RaiseEvent" are matched against the event accessor
        /// keywords in the same case-insensitive way.
        /// </summary>
        public static bool HasAdder( this EventStatementSyntax node )
        {
            return node.HasAccessor( "AddHandler" );
        }

        public static bool HasRemover( this EventStatementSyntax node )
        {
            return node.HasAccessor( "RemoveHandler" );
        }

        public static bool HasRaiser( this EventStatementSyntax node )
        {
            return node.HasAccessor( "RaiseEvent" );
        }
        #endregion
    }
}
