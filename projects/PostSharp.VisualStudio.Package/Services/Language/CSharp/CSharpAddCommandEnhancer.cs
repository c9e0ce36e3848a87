using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Formatting;
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Language.TransformationSpecs;

namespace PostSharp.VisualStudio.Services.Language.CSharp
{
    /// <summary>
    /// The C# enhancer of the command quick action (<see cref="AddCommandSpec"/>), which the C# adapter creates and no
    /// part holds: written like the enhancers beside it, generating what the XAML library's <c>[Command]</c> needs.
    /// Before the method <c>X()</c> of the spec's code element it adds <c>[Command] public ICommand XCommand { get;
    /// private set; }</c> (the form of the settings views' commands) and, when the spec asks, the property
    /// <c>public bool CanX { get; set; }</c> (the signature the library accepts) and <c>[NotifyPropertyChanged]</c> on
    /// the type, with the using directives of their namespaces; the new nodes are formatted with the adapter's workspace.
    /// </summary>
    [Immutable]
    internal class CSharpAddCommandEnhancer : RoslynCodeEnhancer<AddCommandSpec>
    {
        [Reference]
        private readonly VisualStudioWorkspace workspace;

        public CSharpAddCommandEnhancer( AddCommandSpec specification, VisualStudioWorkspace workspace )
            : base( specification, default )
        {
            this.workspace = workspace;
        }

        public override string Title => this.Specification.AddCanExecuteProperty ? "Add command with CanExecute property" : "Add command";

        public override async ValueTask<Solution> RewriteAsync( Solution solution, CancellationToken cancellationToken )
        {
            var document = solution.GetDocument( this.CodeElement.Document.Id );
            var oldRoot = await document.GetSyntaxRootAsync( cancellationToken );
            var method = (MethodDeclarationSyntax) new CSharpSyntaxNodeFinder().Visit( oldRoot, this.CodeElement.SyntaxNodeIdentifier );
            var type = (TypeDeclarationSyntax) method.Parent;
            var name = method.Identifier.ValueText;

            var commandProperty = CreateMember( $"public ICommand {name}Command {{ get; private set; }}" )
                .AddAttributeLists( SyntaxFactory.AttributeList( SyntaxFactory.SingletonSeparatedList( SyntaxFactory.Attribute( SyntaxFactory.IdentifierName( "Command" ) ) ) )
                                                 .WithTrailingTrivia( SyntaxFactory.ElasticLineFeed ) );
            var members = new List<MemberDeclarationSyntax> { commandProperty };
            var namespaces = new List<string> { "System.Windows.Input", "PostSharp.Patterns.Xaml" };

            if ( this.Specification.AddCanExecuteProperty )
            {
                members.Add( CreateMember( $"public bool Can{name} {{ get; set; }}" ) );
            }

            var newType = type.WithMembers( type.Members.InsertRange( type.Members.IndexOf( method ), members ) );

            if ( this.Specification.AddNotifyPropertyChangedAspect )
            {
                newType = newType.WithoutLeadingTrivia()
                                 .AddAttributeLists( SyntaxFactory.AttributeList( SyntaxFactory.SingletonSeparatedList(
                                                                                      SyntaxFactory.Attribute( SyntaxFactory.IdentifierName( "NotifyPropertyChanged" ) ) ) )
                                                                  .WithAdditionalAnnotations( Formatter.Annotation ) )
                                 .WithLeadingTrivia( type.GetLeadingTrivia() );
                namespaces.Add( "PostSharp.Patterns.Model" );
            }

            var newRoot = (CompilationUnitSyntax) oldRoot.ReplaceNode( type, newType );

            foreach ( var ns in namespaces )
            {
                if ( newRoot.Usings.All( u => u.Name.ToString() != ns ) )
                {
                    newRoot = newRoot.AddUsings( SyntaxFactory.UsingDirective( SyntaxFactory.ParseName( ns ) ).WithAdditionalAnnotations( Formatter.Annotation ) );
                }
            }

            var formattedRoot = Formatter.Format( newRoot, Formatter.Annotation, this.workspace, cancellationToken: cancellationToken );

            return solution.WithDocumentSyntaxRoot( document.Id, formattedRoot );
        }

        private static MemberDeclarationSyntax CreateMember( string code )
            => SyntaxFactory.ParseMemberDeclaration( code )
                            .WithLeadingTrivia( SyntaxFactory.ElasticMarker )
                            .WithTrailingTrivia( SyntaxFactory.ElasticLineFeed )
                            .WithAdditionalAnnotations( Formatter.Annotation );
    }
}
