/*
 * Builds a Serilog message template and its positional argument list while the base text builder
 * writes a log record. Each parameter becomes a named hole such as {name} or {name0}, and its
 * value is added to the argument list at the same moment, so holes and arguments pair up in order.
 * Values are either passed as objects for Serilog to format, or rendered to strings by the given
 * formatter and marked with Serilog's ":l" literal specifier. Arguments gathered for a context
 * description are moved into that context and copied back when action text begins. Write sends the
 * template and arguments to the category's Serilog logger at the matching level, together with an
 * Indent property.
 */
using System.Collections.Generic;
using Serilog;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    public class SerilogRecordBuilder : TextRecordBuilder
    {
        /// <summary>
        /// Holds values in the same order as their holes in StringBuilder. Reset clears it, and
        /// EndContextDescription may empty it into the context.
        /// </summary>
        private readonly List<object> arguments;
        private readonly SerilogFormattingOptions formattingOptions;
        /// <summary>
        /// Scratch buffer for formatter-rendered values, cleared after each value.
        /// </summary>
        private readonly UnsafeStringBuilder valueStringBuilder = new UnsafeStringBuilder( 2048, true );

        public SerilogRecordBuilder( SerilogLoggingBackend backend ) : base( backend )
        {
            this.arguments = new List<object>( 32 );
            formattingOptions = backend.FormattingOptions;
        }

        protected override void Reset()
        {
            base.Reset();
            this.arguments.Clear();
        }

        /// <summary>
        /// Serilog reads braces as hole delimiters, so literal braces are doubled: text "{a}"
        /// becomes "{{a}}" and renders as "{a}".
        /// </summary>
        protected override void AppendSpecialChar( char c )
        {
            switch ( c )
            {
                case '{':
                    this.StringBuilder.Append( '{' );
                    this.StringBuilder.Append( '{' );
                    break;

                case '}':
                    this.StringBuilder.Append( '}' );
                    this.StringBuilder.Append( '}' );
                    break;

                default:
                    base.AppendSpecialChar( c );
                    break;
            }
        }

        /// <summary>
        /// Intentionally empty: indentation is not written into the text but passed as the Indent
        /// property in Write.
        /// </summary>
        protected override void AppendIndentString( int additionalIndent = 0 ) {}

        /// <summary>
        /// Example: name "x", index 2 and value "5", with Serilog formatters off, give "{x2:l}" and
        /// add "5" as the next argument. A negative index adds no digits, giving "{x:l}".
        /// </summary>
        protected override void AppendParameter( string name, string value, int index = -1 )
        {
            this.StringBuilder.Append( '{' );
            this.StringBuilder.Append( name );

            if ( index >= 0 )
            {
                this.StringBuilder.Append( index );
            }

            AppendFormatSpecifier();
            this.StringBuilder.Append( '}' );

            this.arguments.Add( value );
        }

        private void AppendFormatSpecifier()
        {
            // With Serilog formatters off every argument is already a string, and ":l" makes
            // Serilog print strings without quotes.
            if ( !this.formattingOptions.UseSerilogFormatters )
            {
                this.StringBuilder.Append( ':' );
                this.StringBuilder.Append( 'l' );
            }
        }

        protected override void AppendParameter<T>( string name, T value, IFormatter<T> formatter, int index = -1 )
        {
            this.StringBuilder.Append( '{' );
            this.StringBuilder.Append( name );

            if ( index >= 0 )
            {
                this.StringBuilder.Append( index );
            }

            AppendFormatSpecifier();
            this.StringBuilder.Append( '}' );

            // When Serilog formats, the raw value is passed so Serilog renders it itself;
            // otherwise the formatter's text becomes the argument.
            if ( this.formattingOptions.UseSerilogFormatters )
            {
                this.arguments.Add( value );
            }
            else
            {
                formatter.Write( this.valueStringBuilder, value );
                this.arguments.Add( this.valueStringBuilder.ToString() );
                // Cleared after ToString so the next parameter starts from an empty buffer.
                this.valueStringBuilder.Clear();
            }
        }

        /// <summary>
        /// Behaves like the string-named overload, but copies the name from the segment's range of
        /// characters.
        /// </summary>
        protected override void AppendParameter<T>(
            System.ArraySegment<char> name, T value, IFormatter<T> formatter, int index = -1 )
        {
            this.StringBuilder.Append( '{' );
            this.StringBuilder.Append( name.Array, name.Offset, name.Count );

            if ( index >= 0 )
            {
                this.StringBuilder.Append( index );
            }

            AppendFormatSpecifier();
            this.StringBuilder.Append( '}' );

            if ( this.formattingOptions.UseSerilogFormatters )
            {
                this.arguments.Add( value );
            }
            else
            {
                formatter.Write( this.valueStringBuilder, value );
                this.arguments.Add( this.valueStringBuilder.ToString() );
                this.valueStringBuilder.Clear();
            }
        }

        protected override void EndContextDescription()
        {
            base.EndContextDescription();

            // Only a Serilog context can keep description arguments. With any other context the
            // values stay in this builder's list.
            var serilogContext = this.Context as ISerilogLoggingContext;
            if ( serilogContext != null )
            {
                // Moves the values to the context and clears them here, so the next record's
                // argument list does not start with them.
                serilogContext.DescriptionArguments.AddRange( this.arguments );
                this.arguments.Clear();
            }
        }

        protected override void BeginActionText()
        {
            // Copied before base.BeginActionText, so the context's description arguments come
            // ahead of any argument added for the action text.
            var serilogContext = this.GetContextForDescription() as ISerilogLoggingContext;
            if ( serilogContext != null )
            {
                this.arguments.AddRange( serilogContext.DescriptionArguments );
            }

            base.BeginActionText();
        }

        protected override void EmitRecord()
        {
            base.EmitRecord( false );
        }

        protected override void Write( Patterns.Formatters.UnsafeString message )
        {
            // Serilog takes the arguments as an object array.
            var arguments = this.arguments.ToArray();
            // Example: IndentLevel 3 with IndentSpaces 2 gives a string of six spaces.
            var indent = new string( ' ', this.Context.IndentLevel * this.formattingOptions.IndentSpaces );
            // False turns off destructuring, so Indent stays a plain string property that output
            // templates can use.
            var logger = ( (SerilogLoggingCategory) this.Category ).Logger.ForContext( "Indent", indent, false );

            // The exception goes to Serilog only when IncludeExceptionDetails is set. Otherwise
            // the record is logged without it.
            if ( this.Exception != null && this.FormattingOptions.IncludeExceptionDetails )
            {
                switch ( this.Level )
                {
                    // None logs nothing, matching the null mapping in SerilogLoggingCategory.
                    case LogLevel.None:
                        break;

                    case LogLevel.Trace:
                        logger.Verbose( this.Exception, message.ToString(), arguments );
                        break;

                    case LogLevel.Debug:
                        logger.Debug( this.Exception, message.ToString(), arguments );
                        break;

                    case LogLevel.Info:
                        logger.Information( this.Exception, message.ToString(), arguments );
                        break;

                    case LogLevel.Warning:
                        logger.Warning( this.Exception, message.ToString(), arguments );
                        break;

                    case LogLevel.Error:
                        logger.Error( this.Exception, message.ToString(), arguments );
                        break;

                    case LogLevel.Critical:
                        logger.Fatal( this.Exception, message.ToString(), arguments );
                        break;
                }
            }
            else
            {
                // Same level mapping as above, without the exception.
                switch ( this.Level )
                {
                    case LogLevel.None:
                        break;

                    case LogLevel.Trace:
                        logger.Verbose( message.ToString(), arguments );
                        break;

                    case LogLevel.Debug:
                        logger.Debug( message.ToString(), arguments );
                        break;

                    case LogLevel.Info:
                        logger.Information( message.ToString(), arguments );
                        break;

                    case LogLevel.Warning:
                        logger.Warning( message.ToString(), arguments );
                        break;

                    case LogLevel.Error:
                        logger.Error( message.ToString(), arguments );
                        break;

                    case LogLevel.Critical:
                        logger.Fatal( message.ToString(), arguments );
                        break;
                }
            }
        }
    }
}
