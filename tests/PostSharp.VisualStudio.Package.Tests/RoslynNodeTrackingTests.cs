using System.Collections.Immutable;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.SinceVS140.Services;
using PostSharp.VisualStudio.SinceVS140.Services.Language.CSharp;
using PostSharp.VisualStudio.SinceVS140.Services.Language.VisualBasic;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Language.CSharp;
using PostSharp.VisualStudio.Services.Language.VisualBasic;
using Xunit;

namespace PostSharp.VisualStudio.Package.Tests
{
    public class RoslynNodeTrackingTests
    {
        private const string Code = @"
namespace N
{
    class C
    {
        public void M(int a) { }
        public void M(string s) { }
        private static int f;
    }
}";

        private static Document CreateDocument( string code, string language = LanguageNames.CSharp )
        {
            var workspace = new AdhocWorkspace();
            var project = workspace.AddProject( "P", language )
                                   .AddMetadataReference( MetadataReference.CreateFromFile( typeof(object).Assembly.Location ) );
            return project.AddDocument( language == LanguageNames.CSharp ? "C.cs" : "C.vb", SourceText.From( code ) );
        }

        // The editor keeps a declaration's identity across edits: the identifier made from the node finds the same
        // declaration again in the edited document, and the overload is told apart by its parameters.
        [Fact]
        public void IdentifierFindsTheDeclarationAfterAnEdit()
        {
            var document = CreateDocument( Code );
            var root = document.GetSyntaxRootAsync().Result;
            var method = root.DescendantNodes().OfType<MethodDeclarationSyntax>().Single( m => m.ParameterList.Parameters[0].Identifier.Text == "s" );

            var identifier = new CSharpSyntaxNodeIdentifierFactory().Create( method );

            var edited = document.WithText( SourceText.From( "using System;\n// edited\n" + Code.Replace( "private static int f;", "private static int f, g;" ) ) );
            var editedRoot = edited.GetSyntaxRootAsync().Result;

            var found = new CSharpSyntaxNodeFinder().Visit( editedRoot, identifier );

            var foundMethod = Assert.IsType<MethodDeclarationSyntax>( found );
            Assert.Equal( "s", foundMethod.ParameterList.Parameters[0].Identifier.Text );
            Assert.NotEqual( method.SpanStart, foundMethod.SpanStart );
        }

        // A namespace written in two blocks: a declaration of the second block is found, after the first block did not
        // hold it.
        [Fact]
        public void IdentifierFindsTheDeclarationInTheSecondBlockOfANamespace()
        {
            var root = CreateDocument( @"
namespace N
{
    class A { }
}

namespace N
{
    class C
    {
        public void M(int a) { }
    }
}" ).GetSyntaxRootAsync().Result;
            var method = root.DescendantNodes().OfType<MethodDeclarationSyntax>().Single();

            var found = new CSharpSyntaxNodeFinder().Visit( root, new CSharpSyntaxNodeIdentifierFactory().Create( method ) );

            Assert.Equal( method.Span, Assert.IsType<MethodDeclarationSyntax>( found ).Span );
        }

        // Two Visual Basic operators with the same parameters are told apart by their operator.
        [Fact]
        public void IdentifierFindsTheVisualBasicOperatorByItsToken()
        {
            var root = CreateDocument( @"
Namespace N
    Class C
        Public Shared Operator +(a As C, b As C) As C
            Return a
        End Operator
        Public Shared Operator -(a As C, b As C) As C
            Return b
        End Operator
    End Class
End Namespace", LanguageNames.VisualBasic ).GetSyntaxRootAsync().Result;
            var minus = root.DescendantNodes().OfType<Microsoft.CodeAnalysis.VisualBasic.Syntax.OperatorBlockSyntax>()
                            .Single( o => o.OperatorStatement.OperatorToken.Text == "-" );

            var found = new VisualBasicSyntaxNodeFinder().Visit( root, new VisualBasicSyntaxNodeIdentifierFactory().Create( minus ) );

            Assert.Equal( "-", Assert.IsType<Microsoft.CodeAnalysis.VisualBasic.Syntax.OperatorStatementSyntax>( found ).OperatorToken.Text );
        }

        // An attribute whose name is a Visual Basic keyword is added with the name alone in brackets, its arguments
        // after them.
        [Fact]
        public void VisualBasicAttributeWithAKeywordNameKeepsItsArgumentsOutsideTheBrackets()
        {
            var root = CreateDocument( @"
Class C
    Sub M()
    End Sub
End Class", LanguageNames.VisualBasic ).GetSyntaxRootAsync().Result;
            var method = root.DescendantNodes().OfType<Microsoft.CodeAnalysis.VisualBasic.Syntax.MethodStatementSyntax>().Single();

            var newRoot = VisualBasicAttributeHelper.AddAttributeAsync( root, method, new AttributeDescription( "Optional", arguments: ImmutableList.Create( "1" ) ) ).Result;

            Assert.Contains( "<[Optional](1)>", newRoot.ToFullString() );
        }

        // The backing field of a Visual Basic auto-property, which the compiler names "_Name", shows as the property.
        [Fact]
        public void VisualBasicBackingFieldShowsAsAProperty()
        {
            var field = new FieldDeclarationInfo( "F:N.C::_Name", "_Name", null, null );

            Assert.Equal( DeclarationKind.Property, PostSharp.VisualStudio.Services.Language.VisualBasic.VisualBasicLanguageAdapter.Instance.GetDisplayDeclarationKind( field ) );
        }

        // Quick actions offer an aspect only on declarations whose kind and attributes match the aspect's multicast
        // targets and attributes; each pair of opposite flags (static/instance, abstract/non-abstract…) needs one of
        // its flags set, or nothing matches.
        [Theory]
        [InlineData( "M", MulticastTargets.Method, MulticastAttributes.Public | MulticastAttributes.Instance | MulticastAttributes.NonAbstract | MulticastAttributes.NonVirtual, true )]
        [InlineData( "M", MulticastTargets.Method, MulticastAttributes.Private | MulticastAttributes.Instance | MulticastAttributes.NonAbstract | MulticastAttributes.NonVirtual, false )]
        [InlineData( "M", MulticastTargets.Method, MulticastAttributes.Public | MulticastAttributes.Instance, false )]
        [InlineData( "f", MulticastTargets.Field, MulticastAttributes.Private | MulticastAttributes.Static | MulticastAttributes.NonLiteral, true )]
        [InlineData( "f", MulticastTargets.Field, MulticastAttributes.Private | MulticastAttributes.Instance | MulticastAttributes.NonLiteral, false )]
        public void MulticastComparerMatchesSymbols( string name, MulticastTargets target, MulticastAttributes attributes, bool expected )
        {
            var document = CreateDocument( Code );
            var compilation = document.Project.GetCompilationAsync().Result;
            var symbol = compilation.GetTypeByMetadataName( "N.C" ).GetMembers( name ).First();

            Assert.Equal( target, symbol.ToMulticastTarget() );
            Assert.Equal( expected, RoslynMulticastComparer.CompareAttributes( attributes, symbol ) );
        }
    }
}
