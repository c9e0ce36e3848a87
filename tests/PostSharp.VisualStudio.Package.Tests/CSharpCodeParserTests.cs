using PostSharp.VisualStudio.Services.Language.CSharp;
using Xunit;

namespace PostSharp.VisualStudio.Package.Tests
{
    public class CSharpCodeParserTests
    {
        // The marker of an enhanced method is put on its name: the parser finds the name in the declaration header
        // (here on the second line, after the generic parameters were skipped) with its line and column, counted
        // from 1 as the IDE's code model counts them.
        [Fact]
        public void FindsTheMethodNameWithItsPosition()
        {
            var token = new CSharpCodeParser().GetMethodName( "public static void\r\n    Convert<TIn, TOut>( TIn value )", 10, 9 );

            Assert.Equal( "Convert", token.Text );
            Assert.Equal( 11, token.Line );
            Assert.Equal( 5, token.StartColumn );
        }

        // Properties, indexers and operators are found by their own keyword; a header without one gives nothing.
        [Theory]
        [InlineData( "property", "public int Count", "Count" )]
        [InlineData( "indexer", "public string this[int index]", "this" )]
        [InlineData( "operator", "public static Money operator +(Money a, Money b)", "operator" )]
        [InlineData( "method", "public int Count", null )]
        [InlineData( "indexer", "public int Count", null )]
        public void FindsMemberKeywords( string kind, string header, string expected )
        {
            var parser = new CSharpCodeParser();
            var token = kind == "property" ? parser.GetPropertyName( header, 0, 0 )
                : kind == "indexer" ? parser.GetIndexerName( header, 0, 0 )
                : kind == "operator" ? parser.GetOperatorKeyword( header, 0, 0 )
                : parser.GetMethodName( header, 0, 0 );

            Assert.Equal( expected, token?.Text );
        }
    }
}
