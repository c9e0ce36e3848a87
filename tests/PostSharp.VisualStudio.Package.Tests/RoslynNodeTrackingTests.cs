/*
 * The tests build a C# document in an in-memory Roslyn workspace and check two editor services
 * against it: the identifier factory with the node finder, which locate a method declaration again
 * after the text shifts, and the multicast comparer, which matches a member symbol against
 * multicast target and attribute flags. Each test makes its own document from the shared source,
 * so no state passes between them.
 */
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.SinceVS140.Services;
using PostSharp.VisualStudio.SinceVS140.Services.Language.CSharp;
using PostSharp.VisualStudio.Services.Language.CSharp;
using Xunit;

namespace PostSharp.VisualStudio.Package.Tests
{
    public class RoslynNodeTrackingTests
    {
        /// <summary>
        /// Two overloads of M that differ only by parameter type, and a private static field f, so
        /// a lookup by name alone would be ambiguous.
        /// </summary>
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

        /// <summary>
        /// The reference to the assembly that defines object lets the compilation resolve int and
        /// string.
        /// </summary>
        private static Document CreateDocument( string code )
        {
            var workspace = new AdhocWorkspace();
            var project = workspace.AddProject( "P", LanguageNames.CSharp )
                                   .AddMetadataReference( MetadataReference.CreateFromFile( typeof(object).Assembly.Location ) );
            return project.AddDocument( "C.cs", SourceText.From( code ) );
        }

        // The editor keeps a declaration's identity across edits: the identifier made from the node finds the same
        // declaration again in the edited document, and the overload is told apart by its parameters.
        [Fact]
        public void IdentifierFindsTheDeclarationAfterAnEdit()
        {
            var document = CreateDocument( Code );
            var root = document.GetSyntaxRootAsync().Result;
            // Picks the string overload by its first parameter's name.
            var method = root.DescendantNodes().OfType<MethodDeclarationSyntax>().Single( m => m.ParameterList.Parameters[0].Identifier.Text == "s" );

            var identifier = new CSharpSyntaxNodeIdentifierFactory().Create( method );

            // The prepended lines and the extra declarator g move every span after them, so
            // finding the method must not depend on its position.
            var edited = document.WithText( SourceText.From( "using System;\n// edited\n" + Code.Replace( "private static int f;", "private static int f, g;" ) ) );
            var editedRoot = edited.GetSyntaxRootAsync().Result;

            var found = new CSharpSyntaxNodeFinder().Visit( editedRoot, identifier );

            var foundMethod = Assert.IsType<MethodDeclarationSyntax>( found );
            Assert.Equal( "s", foundMethod.ParameterList.Parameters[0].Identifier.Text );
            // Shows the node comes from the edited tree at a new offset.
            Assert.NotEqual( method.SpanStart, foundMethod.SpanStart );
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
            // GetMembers returns both overloads of M; both are public, instance, non-abstract and
            // non-virtual, so the expected results hold for either.
            var symbol = compilation.GetTypeByMetadataName( "N.C" ).GetMembers( name ).First();

            Assert.Equal( target, symbol.ToMulticastTarget() );
            // For example, the row with only Public and Instance sets no flag of the abstract or
            // virtual pair, so the comparison fails; the row with Private fails because M is
            // public.
            Assert.Equal( expected, RoslynMulticastComparer.CompareAttributes( attributes, symbol ) );
        }
    }
}
