/*
 * Adapts Roslyn C# syntax to the language-neutral operations of RoslynLanguageAdapter. A single
 * shared instance passes node lookups to static visitors and a factory, sorts syntax kinds into
 * code element kinds, and picks a code enhancer for each enhancement spec. Enhanced code elements
 * and class view names are built by fresh walker and builder objects on every call, so those calls
 * share no per-call state. Auto-property backing fields are shown as properties by matching their
 * member names against a pattern.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Threading;
using PostSharp.Patterns;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.Services.QuickAction.Rewriters.CSharp;
using PostSharp.VisualStudio.Services.Language.TransformationSpecs;

namespace PostSharp.VisualStudio.Services.Language.CSharp
{
    [Immutable]
    internal partial class CSharpLanguageAdapter : RoslynLanguageAdapter
    {
        /// <summary>
        /// Captures the property name from backing-field names such as
        /// &lt;Title&gt;k__BackingField, giving property=Title; IsMatch is unanchored, so the
        /// pattern can match anywhere inside a longer name.
        /// </summary>
        private static readonly Regex propertyBackingFieldRegex = new Regex( @"<(?<property>\w+)>k__BackingField" );
        /// <summary>
        /// These helpers are static and shared by every call made through Instance; each call only
        /// visits the node it is given.
        /// </summary>
        private static readonly CSharpDeclaringNodeVisitor declaringNodeVisitor = new CSharpDeclaringNodeVisitor();
        private static readonly CSharpIdentifierLocationVisitor identifierLocationVisitor = new CSharpIdentifierLocationVisitor();
        private static readonly CSharpSyntaxNodeIdentifierFactory identificationFactory = new CSharpSyntaxNodeIdentifierFactory();

        /// <summary>
        /// Awaited only in GetRewriterAsync, and only when the spec is an AddCommandSpec.
        /// </summary>
        private AsyncRef<VisualStudioWorkspace> workspaceService;

        public static readonly CSharpLanguageAdapter Instance = new CSharpLanguageAdapter();

        public override string SourceCodeFileExtension => "cs";

        public override string LanguageName => "C#";

        public string LanguageGuid => "b5e9bd34-6d3e-4b5d-925e-8a43b79820b4";

        public override void PopulateEnhanceCodeElements( SyntaxNode root, SemanticModel semanticModel, RoslynEnhancedCodeElementsBuilder builder, CancellationToken cancellationToken )
        {
            // A new walker on each call holds the semantic model, builder and token, so concurrent
            // calls never share walker state.
            var visitor = new CSharpEnhancedCodeElementsSyntaxWalker( semanticModel, builder, cancellationToken );
            visitor.Visit( root );
        }

        public override string GetClassViewName( DeclarationInfo declaration, ClassViewNameOptions options )
        {
            var builder = new CSharpClassViewNameBuilder();
            // BuildClassViewName appends into this StringBuilder, so the text is read only after
            // that call returns.
            var stringBuilder = new StringBuilder();
            builder.BuildClassViewName( stringBuilder, declaration, options );
            return stringBuilder.ToString();
        }

        public override SyntaxNode GetDeclaringNode( SyntaxNode node )
        {
            return declaringNodeVisitor.Visit( node );
        }

        public override SyntaxNodeIdentifier GetIdentifier( SyntaxNode node )
        {
            return identificationFactory.Create( node );
        }

        public override Location GetIdentifierLocation( SyntaxNode node )
        {
            return identifierLocationVisitor.Visit( node );
        }

        public override DeclarationKind GetDisplayDeclarationKind( DeclarationInfo declaration )
        {
            // The cast is reached only when Kind is Field, so it relies on field declarations
            // being FieldDeclarationInfo; a field named <Count>k__BackingField is reported as
            // Property, while other fields keep Field.
            if( declaration.Kind == DeclarationKind.Field && propertyBackingFieldRegex.IsMatch( ((FieldDeclarationInfo) declaration).MemberName ) )
                return DeclarationKind.Property;

            return declaration.Kind;
        }

        public override CodeElementKind ToCodeElementKind( SyntaxNode node )
        {
            // Accessors and single variable declarators count as members, as well as the
            // declarations that contain them; any kind not listed here falls through to Unknown.
            switch( node.Kind() )
            {
                case SyntaxKind.VariableDeclarator:
                case SyntaxKind.EnumMemberDeclaration:
                case SyntaxKind.FieldDeclaration:
                case SyntaxKind.EventFieldDeclaration:
                case SyntaxKind.MethodDeclaration:
                case SyntaxKind.OperatorDeclaration:
                case SyntaxKind.ConversionOperatorDeclaration:
                case SyntaxKind.ConstructorDeclaration:
                case SyntaxKind.DestructorDeclaration:
                case SyntaxKind.PropertyDeclaration:
                case SyntaxKind.EventDeclaration:
                case SyntaxKind.IndexerDeclaration:
                case SyntaxKind.GetAccessorDeclaration:
                case SyntaxKind.SetAccessorDeclaration:
                case SyntaxKind.AddAccessorDeclaration:
                case SyntaxKind.RemoveAccessorDeclaration:
                    return CodeElementKind.Member;

                case SyntaxKind.Parameter:
                    return CodeElementKind.Parameter;

                case SyntaxKind.ClassDeclaration:
                case SyntaxKind.StructDeclaration:
                case SyntaxKind.InterfaceDeclaration:
                case SyntaxKind.EnumDeclaration:
                case SyntaxKind.DelegateDeclaration:
                    return CodeElementKind.Type;
                case SyntaxKind.NamespaceDeclaration:
                    return CodeElementKind.Namespace;
            }

            return CodeElementKind.Unknown;
        }

        public override bool IsInterface( SyntaxNode node )
        {
            return node.Kind() == SyntaxKind.InterfaceDeclaration;
        }

        public override ISymbol ToSymbol( SyntaxNode node, SemanticModel semanticModel, bool findSymbolInAncestors, CancellationToken cancellationToken = default )
        {
            return CSharpSyntaxNodeToSymbolConverter.ToSymbol( node, semanticModel, findSymbolInAncestors, cancellationToken );
        }

        public override bool IsGeneratedFile( string filePath )
        {
            // Matching ignores case, so Form1.G.CS counts as generated; a null path throws a
            // NullReferenceException from EndsWith.
            return filePath.EndsWith( ".g.cs", StringComparison.OrdinalIgnoreCase ) ||
                   filePath.EndsWith( ".g.i.cs", StringComparison.OrdinalIgnoreCase );
        }

        public override async ValueTask<ICodeEnhancer> GetRewriterAsync( ICodeEnhancementSpec spec, CancellationToken cancellationToken )
        {
            // Type patterns are tested in order; only the AddCommandSpec branch awaits the
            // workspace, and the other branches return without awaiting.
            switch( spec )
            {
                case AddCustomAttributeSpec addCustomAttributeSpec:
                    return new CSharpAddCustomAttributeCodeEnhancer(addCustomAttributeSpec);
                case ChangeChildFieldTypeEnhancementSpec changeChildFieldTypeEnhancementSpec:
                    return new CSharpChildFieldTypeEnhancer( changeChildFieldTypeEnhancementSpec );
                case AddCommandSpec addCommandSpec:
                    VisualStudioWorkspace workspace = await workspaceService.GetValueAsync();
                    return new CSharpAddCommandEnhancer( addCommandSpec, workspace );
            }

            // Any other spec type reaches this throw, and so does null, because null never matches
            // a type pattern.
            throw new AssertionFailedException();
        }
    }
}
