using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// Writes IL source text (the syntax of the IL assembler) to a <see cref="TextWriter"/>: keywords, instructions,
    /// numbers, quoted strings, comments, labels and blocks, with indentation and the spaces that separate words.
    /// </summary>
    internal sealed class ILWriter
    {
        private const int indentSize = 2;

        private static readonly Dictionary<ushort, string> instructionNames = GetInstructionNames();

        private readonly TextWriter writer;
        private bool atLineStart = true;
        private char lastChar = '\n';
        private bool spaceBeforeWord;
        private int autoIndentColumn = -1;
        private int column;

        public ILWriter( TextWriter writer )
        {
            this.writer = writer;
        }

        public void Flush() => this.writer.Flush();

        public void Dispose() => this.writer.Dispose();

        /// <summary>
        /// Gets or sets the indentation level of the lines to come.
        /// </summary>
        public int Indent { get; set; }

        private static Dictionary<ushort, string> GetInstructionNames()
        {
            var names = new Dictionary<ushort, string>();
            foreach ( var field in typeof(OpCodes).GetFields( BindingFlags.Public | BindingFlags.Static ) )
            {
                var opCode = (OpCode) field.GetValue( null );
                names[(ushort) opCode.Value] = opCode.Name;
            }

            return names;
        }

        private static bool IsWordEnd( char c ) => char.IsLetterOrDigit( c ) || c == '_' || c == '\'' || c == '"' || c == ')' || c == ']' || c == '>' || c == '.';

        private void WriteText( string text )
        {
            if ( text.Length == 0 )
            {
                return;
            }

            if ( this.atLineStart )
            {
                int indent = this.autoIndentColumn >= 0 ? this.autoIndentColumn : Math.Max( 0, this.Indent ) * indentSize;
                this.writer.Write( new string( ' ', indent ) );
                this.column = indent;
                this.atLineStart = false;
                this.lastChar = ' ';
            }

            this.writer.Write( text );
            this.column += text.Length;
            this.lastChar = text[text.Length - 1];
        }

        private void WriteWord( string word )
        {
            if ( !this.atLineStart && ( this.spaceBeforeWord || IsWordEnd( this.lastChar ) ) && this.lastChar != ' ' )
            {
                this.WriteText( " " );
            }

            this.spaceBeforeWord = false;
            this.WriteText( word );
        }

        /// <summary>
        /// Ends the line.
        /// </summary>
        public void WriteLineBreak()
        {
            this.writer.WriteLine();
            this.atLineStart = true;
            this.spaceBeforeWord = false;
            this.lastChar = '\n';
            this.column = 0;
        }

        public void WriteKeyword( string keyword ) => this.WriteWord( keyword );

        /// <summary>
        /// Writes the mnemonic of an instruction (e.g. <c>ldarg.0</c>).
        /// </summary>
        public void WriteInstruction( OpCodeNumber instruction )
        {
            if ( !instructionNames.TryGetValue( (ushort) instruction, out var name ) )
            {
                throw new ArgumentOutOfRangeException( nameof(instruction), instruction, "Unknown instruction." );
            }

            this.WriteWord( name );
        }

        public void WriteSymbol( char symbol ) => this.WriteSymbol( symbol, SymbolSpacingKind.None, SymbolSpacingKind.None );

        /// <summary>
        /// Writes a punctuation character, with a space before and after it when required, or when it stands next
        /// to a word (<see cref="SymbolSpacingKind.IfWord"/>).
        /// </summary>
        public void WriteSymbol( char symbol, SymbolSpacingKind before, SymbolSpacingKind after )
        {
            if ( !this.atLineStart && this.lastChar != ' ' &&
                 ( before == SymbolSpacingKind.Required || ( before == SymbolSpacingKind.IfWord && IsWordEnd( this.lastChar ) ) ) )
            {
                this.WriteText( " " );
            }

            this.spaceBeforeWord = false;
            this.WriteText( symbol.ToString() );

            if ( after == SymbolSpacingKind.Required )
            {
                this.WriteText( " " );
            }
            else if ( after == SymbolSpacingKind.IfWord )
            {
                this.spaceBeforeWord = true;
            }
        }

        public void WriteInteger( long value ) => this.WriteInteger( value, IntegerFormat.Decimal );

        public void WriteInteger( long value, IntegerFormat format )
        {
            if ( format == IntegerFormat.Decimal || value < 0 )
            {
                this.WriteWord( value.ToString( CultureInfo.InvariantCulture ) );
            }
            else
            {
                this.WriteInteger( (ulong) value, format );
            }
        }

        public void WriteInteger( ulong value, IntegerFormat format )
        {
            switch ( format )
            {
                case IntegerFormat.HexUpper:
                    this.WriteWord( "0x" + value.ToString( "X8", CultureInfo.InvariantCulture ) );
                    break;

                case IntegerFormat.HexLower:
                    this.WriteWord( "0x" + value.ToString( "x8", CultureInfo.InvariantCulture ) );
                    break;

                default:
                    this.WriteWord( value.ToString( CultureInfo.InvariantCulture ) );
                    break;
            }
        }

        /// <summary>
        /// Writes a 32-bit real; values without an exact decimal text (NaN, infinities) as their bits.
        /// </summary>
        public void WriteSingle( float value )
        {
            if ( float.IsNaN( value ) || float.IsInfinity( value ) )
            {
                int bits = BitConverter.ToInt32( BitConverter.GetBytes( value ), 0 );
                this.WriteWord( "float32(0x" + bits.ToString( "x8", CultureInfo.InvariantCulture ) + ")" );
            }
            else
            {
                this.WriteWord( FormatReal( value.ToString( "R", CultureInfo.InvariantCulture ) ) );
            }
        }

        /// <summary>
        /// Writes a 64-bit real; values without an exact decimal text (NaN, infinities) as their bits.
        /// </summary>
        public void WriteDouble( double value )
        {
            if ( double.IsNaN( value ) || double.IsInfinity( value ) )
            {
                long bits = BitConverter.DoubleToInt64Bits( value );
                this.WriteWord( "float64(0x" + bits.ToString( "x16", CultureInfo.InvariantCulture ) + ")" );
            }
            else
            {
                this.WriteWord( FormatReal( value.ToString( "R", CultureInfo.InvariantCulture ) ) );
            }
        }

        // The assembler reads "1" as an integer: reals keep a decimal point.
        private static string FormatReal( string text )
            => text.IndexOfAny( new[] { '.', 'E', 'e' } ) >= 0 ? text : text + ".";

        public void WriteQuotedString( string value ) => this.WriteQuotedString( value, WriteStringOptions.None );

        public void WriteQuotedString( LiteralString value, WriteStringOptions options ) => this.WriteQuotedString( value.Value, options );

        /// <summary>
        /// Writes a string between quotes (single, or double with <see cref="WriteStringOptions.DoubleQuoted"/>), with
        /// escapes; a string with characters that have no text form is written as a byte array of its UTF-16 code
        /// units, unless <see cref="WriteStringOptions.IgnoreByteArray"/>.
        /// </summary>
        public void WriteQuotedString( string value, WriteStringOptions options )
        {
            if ( ( options & WriteStringOptions.IgnoreByteArray ) == 0 && NeedsByteArray( value ) )
            {
                this.WriteWord( "bytearray" );
                this.WriteSymbol( '(', SymbolSpacingKind.Required, SymbolSpacingKind.None );
                var bytes = Encoding.Unicode.GetBytes( value );
                var text = new StringBuilder();
                foreach ( var b in bytes )
                {
                    text.Append( b.ToString( "X2", CultureInfo.InvariantCulture ) ).Append( ' ' );
                }

                this.WriteText( text.ToString() );
                this.WriteSymbol( ')' );
                return;
            }

            char quote = ( options & WriteStringOptions.DoubleQuoted ) != 0 ? '"' : '\'';
            var builder = new StringBuilder();
            builder.Append( quote );

            foreach ( char c in value )
            {
                switch ( c )
                {
                    case '\\':
                        builder.Append( "\\\\" );
                        break;

                    case '\n':
                        builder.Append( "\\n" );
                        break;

                    case '\r':
                        builder.Append( "\\r" );
                        break;

                    case '\t':
                        builder.Append( "\\t" );
                        break;

                    case '?':
                        builder.Append( ( options & WriteStringOptions.IgnoreEscapeQuestionMark ) != 0 ? "?" : "\\?" );
                        break;

                    default:
                        if ( c == quote )
                        {
                            builder.Append( '\\' );
                        }

                        builder.Append( c );
                        break;
                }
            }

            builder.Append( quote );
            this.WriteWord( builder.ToString() );

            if ( ( options & WriteStringOptions.LineBreak ) != 0 )
            {
                this.WriteLineBreak();
            }
        }

        private static bool NeedsByteArray( string value )
        {
            foreach ( char c in value )
            {
                if ( ( c < 0x20 && c != '\n' && c != '\r' && c != '\t' ) || c > 0x7E )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes a comment within the line.
        /// </summary>
        public void WriteComment( string comment )
        {
            this.WriteWord( "/* " + comment.Replace( "*/", "* /" ) + " */" );
        }

        /// <summary>
        /// Writes a comment that runs to the end of the line, and ends the line.
        /// </summary>
        public void WriteCommentLine( string comment )
        {
            if ( !this.atLineStart )
            {
                this.WriteText( " " );
            }

            this.WriteText( "// " + comment.Replace( "\r", "" ).Replace( "\n", " " ) );
            this.WriteLineBreak();
        }

        /// <summary>
        /// Writes text as it is.
        /// </summary>
        public void WriteRaw( string text ) => this.WriteText( text );

        /// <summary>
        /// Writes the label of an instruction sequence.
        /// </summary>
        public void WriteLabelReference( int token )
            => this.WriteWord( "l" + token.ToString( "x4", CultureInfo.InvariantCulture ) );

        /// <summary>
        /// Makes the following lines start at the current column (e.g. the items of a list), until
        /// <see cref="ResetIndentLocation"/>.
        /// </summary>
        public void MarkAutoIndentLocation()
        {
            this.autoIndentColumn = this.atLineStart ? Math.Max( 0, this.Indent ) * indentSize : this.column;
        }

        public void ResetIndentLocation()
        {
            this.autoIndentColumn = -1;
        }

        /// <summary>
        /// Opens a brace block on its own line and indents what follows.
        /// </summary>
        public void BeginBlock()
        {
            if ( !this.atLineStart )
            {
                this.WriteLineBreak();
            }

            this.WriteText( "{" );
            this.WriteLineBreak();
            this.Indent++;
        }

        /// <summary>
        /// Closes a block opened by <see cref="BeginBlock"/>.
        /// </summary>
        public void EndBlock()
        {
            if ( !this.atLineStart )
            {
                this.WriteLineBreak();
            }

            this.Indent--;
            this.WriteText( "}" );
            this.WriteLineBreak();
        }
    }
}
