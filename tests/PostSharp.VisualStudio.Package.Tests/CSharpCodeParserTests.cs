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

        // A line comment in the header ends at its line feed, which still counts: the name on the next line keeps its
        // line and column.
        [Fact]
        public void FindsTheMethodNameAfterALineComment()
        {
            var token = new CSharpCodeParser().GetMethodName( "public static void // returns nothing\n    Convert( int value )", 10, 9 );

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
        // A property's header holds its attributes: the strings in their arguments (a colon, an escape before the
        // closing quote, an empty string) end neither the header nor the string.
        [InlineData( "property", "[DisplayName(\"Unit: kg\")] public double Weight", "Weight" )]
        [InlineData( "property", "[Description(\"Tab\\t\")] public string Separator", "Separator" )]
        [InlineData( "property", "[DefaultValue(\"\")] public string Name", "Name" )]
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
