// The record builder of the main-line Serilog backend (part 042), which SerilogLoggingBackend and
// SerilogLoggingBackendOptions name and no part holds (the part's SerilogRecordBuilder is the older, positional form).
using System;
using System.Collections.Generic;
using System.Text;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Formatters;
using Serilog.Events;
using Serilog.Parsing;

namespace PostSharp.Patterns.Diagnostics.Backends.Serilog
{
    /// <summary>
    /// Builds a Serilog event from a record: the text becomes a message template in which the semantic parameters
    /// chosen by <see cref="SerilogLoggingBackendOptions.SemanticParametersTreatedSemantically"/> stand as properties
    /// (<c>{name}</c>), so that Serilog keeps their values. The properties of a context description are kept by the
    /// context and added to each record that shows the description.
    /// </summary>
    public class SerilogLogRecordBuilder : TextLogRecordBuilder
    {
        /// <summary>
        /// One parser instance is shared by every builder; Write uses it to turn the finished text
        /// into a Serilog message template.
        /// </summary>
        private static readonly MessageTemplateParser parser = new MessageTemplateParser();

        private readonly SerilogLoggingBackend backend;
        /// <summary>
        /// Properties of the current record: placeholders bound in AppendProperty, those copied
        /// from context descriptions, and the optional Indent property. They all go into the
        /// LogEvent in Write and are cleared in Reset.
        /// </summary>
        private readonly List<LogEventProperty> properties = new List<LogEventProperty>();
        /// <summary>
        /// Names already used by this record's template, compared ordinally. GetUniqueName and
        /// AppendContextDescription both consult it so that no two record properties share a name.
        /// It is emptied in Reset.
        /// </summary>
        private readonly HashSet<string> propertyNames = new HashSet<string>( StringComparer.Ordinal );
        /// <summary>
        /// Scratch buffer for formatting property values to strings. It is cleared before each
        /// value and read back with ToString, so one buffer serves every value of every record.
        /// </summary>
        private readonly UnsafeStringBuilder valueStringBuilder = new UnsafeStringBuilder( 2048, true );

        public SerilogLogRecordBuilder( SerilogLoggingBackend backend ) : base( backend )
        {
            this.backend = backend;
        }

        /// <summary>
        /// Gets the properties of the event being built.
        /// </summary>
        public IReadOnlyList<LogEventProperty> Properties => this.properties;

        private SerilogLoggingBackendOptions SerilogOptions => this.backend.Options;

        /// <summary>
        /// A reference comparison: it is true only while appended text goes into the context's
        /// description builder rather than the record's own text. AppendProperty uses it to decide
        /// where a bound value is kept.
        /// </summary>
        private bool IsBuildingDescription => ReferenceEquals( this.StringBuilder, this.Context.DescriptionBuilder );

        /// <summary>
        /// Bitwise test against the option's flags: a kind whose bit is not set returns false, and
        /// the parameter is written as plain text by the base class.
        /// </summary>
        private bool IsSemantic( SemanticParameterKind kind ) => ( this.SerilogOptions.SemanticParametersTreatedSemantically & kind ) != 0;

        protected override void AppendSpecialChar( char c )
        {
            // Braces are the placeholders of message templates; literal ones are doubled.
            switch ( c )
            {
                case '{':
                case '}':
                    // Doubling makes the parser read the brace as literal text instead of the
                    // start or end of a placeholder, e.g. "a{b" is written as "a{{b".
                    this.StringBuilder.Append( c, c );
                    break;

                default:
                    base.AppendSpecialChar( c );
                    break;
            }
        }

        protected override void AppendIndentString( int additionalIndent = 0 )
        {
            // When the Indent special property is on, no indentation goes into the text; Write
            // carries it in the Indent property instead.
            if ( ( this.SerilogOptions.IncludedSpecialProperties & SerilogSpecialProperties.Indent ) == 0 )
            {
                base.AppendIndentString( additionalIndent );
            }
        }

        protected override void AppendSemanticParameter( SemanticParameterKind kind, string name, string value, string prefix = null, int index = -1 )
        {
            // A nameless parameter cannot become a placeholder, so it falls back to plain text
            // even when its kind is semantic.
            if ( this.IsSemantic( kind ) && name != null )
            {
                this.AppendProperty( name, index, value );
            }
            else
            {
                base.AppendSemanticParameter( kind, name, value, prefix, index );
            }
        }

        protected override void AppendSemanticParameter<T>( SemanticParameterKind kind, string name, T value, IFormatter<T> formatter, string prefix = null, int index = -1 )
        {
            if ( this.IsSemantic( kind ) && name != null )
            {
                this.AppendProperty( name, index, this.GetPropertyValue( kind, value, formatter ) );
            }
            else
            {
                base.AppendSemanticParameter( kind, name, value, formatter, prefix, index );
            }
        }

        protected override void AppendSemanticParameter( SemanticParameterKind kind, string name, object value, IFormatter formatter, string prefix = null, int index = -1 )
        {
            if ( this.IsSemantic( kind ) && name != null )
            {
                this.AppendProperty( name, index, this.GetPropertyValue( kind, value, formatter ) );
            }
            else
            {
                base.AppendSemanticParameter( kind, name, value, formatter, prefix, index );
            }
        }

        protected override void AppendSemanticParameter<T>( SemanticParameterKind kind, ArraySegment<char> name, T value, IFormatter<T> formatter, string prefix = null, int index = -1 )
        {
            // A default ArraySegment has a null Array, which plays the part of the null name;
            // otherwise the segment is copied into a string to name the property.
            if ( this.IsSemantic( kind ) && name.Array != null )
            {
                this.AppendProperty( new string( name.Array, name.Offset, name.Count ), index, this.GetPropertyValue( kind, value, formatter ) );
            }
            else
            {
                base.AppendSemanticParameter( kind, name, value, formatter, prefix, index );
            }
        }

        private object GetPropertyValue<T>( SemanticParameterKind kind, T value, IFormatter<T> formatter )
        {
            // With Serilog formatters the raw value is handed to the logger's binder; otherwise it
            // is formatted here and the placeholder gets the ":l" format.
            if ( this.SerilogOptions.UseSerilogFormatters )
            {
                return value;
            }

            this.valueStringBuilder.Clear();
            // The formatter is given options chosen from the parameter kind and value before it
            // writes into the scratch buffer.
            formatter.WithOptions( GetFormattingOptions( kind, value ) ).Write( this.valueStringBuilder, value );

            return this.valueStringBuilder.ToString();
        }

        private object GetPropertyValue( SemanticParameterKind kind, object value, IFormatter formatter )
        {
            if ( this.SerilogOptions.UseSerilogFormatters )
            {
                return value;
            }

            this.valueStringBuilder.Clear();
            formatter.WithOptions( GetFormattingOptions( kind, value ) ).Write( this.valueStringBuilder, value );

            return this.valueStringBuilder.ToString();
        }

        /// <summary>
        /// Appends the placeholder of a property and keeps its value: with the context when the description of the
        /// context is being built, otherwise with the record.
        /// </summary>
        private void AppendProperty( string name, int index, object value )
        {
            var isDescription = this.IsBuildingDescription;
            // Target is null when a description is being built in a context that is not an
            // ISerilogLoggingContext. The placeholder is still written, but the bound value is
            // kept nowhere.
            var target = isDescription ? ( this.Context as ISerilogLoggingContext )?.DescriptionProperties : this.properties;
            // An index is appended to the name before sanitizing, e.g. name "arg" with index 2
            // becomes "arg2". Only record properties are checked against and registered in
            // propertyNames.
            var propertyName = this.GetUniqueName( index >= 0 ? name + index : name, target, !isDescription );

            this.StringBuilder.Append( '{' );
            this.StringBuilder.Append( propertyName );

            if ( !this.SerilogOptions.UseSerilogFormatters )
            {
                // The value is already formatted: Serilog writes it as it is (without quotes).
                this.StringBuilder.Append( ':' );
                this.StringBuilder.Append( 'l' );
            }

            this.StringBuilder.Append( '}' );

            // The value is bound without destructuring, and the property is kept only when binding
            // succeeds and there is a target list.
            if ( ( (SerilogLoggingTypeSource) this.TypeSource ).Logger.BindProperty( propertyName, value, false, out var property ) && target != null )
            {
                target.Add( property );
            }
        }

        private string GetUniqueName( string name, List<LogEventProperty> target, bool isRecordProperty )
        {
            // Property names of message templates are made of letters, digits and underscores.
            var builder = new StringBuilder( name.Length );

            foreach ( var c in name )
            {
                // Every other character becomes an underscore, e.g. "user.name" becomes
                // "user_name"; an empty name becomes "_".
                builder.Append( char.IsLetterOrDigit( c ) || c == '_' ? c : '_' );
            }

            var baseName = builder.Length == 0 ? "_" : builder.ToString();
            var uniqueName = baseName;

            // Suffixes start at 2: if "id" is taken, "id2" is tried, then "id3", and so on. Record
            // properties must avoid both the used names and the record's list. Description
            // properties are checked only against the context's own list.
            for ( var i = 2; ( isRecordProperty && this.propertyNames.Contains( uniqueName ) ) || ( target != null && target.Exists( p => p.Name == uniqueName ) ); i++ )
            {
                uniqueName = baseName + i;
            }

            if ( isRecordProperty )
            {
                // Description names are not registered here. AppendContextDescription registers
                // them when the description is copied into a record, and drops any whose name is
                // already taken.
                this.propertyNames.Add( uniqueName );
            }

            return uniqueName;
        }

        protected override void AppendContextDescription( LoggingContext context )
        {
            // The base writes the description text with its placeholders, then the matching
            // properties are copied in. HashSet.Add returns false for a name already used, so the
            // property bound first under a name wins.
            base.AppendContextDescription( context );

            if ( context is ISerilogLoggingContext serilogContext )
            {
                foreach ( var property in serilogContext.DescriptionProperties )
                {
                    if ( this.propertyNames.Add( property.Name ) )
                    {
                        this.properties.Add( property );
                    }
                }
            }
        }

        protected override void EmitRecord()
        {
            // Serilog carries the exception itself.
            this.EmitRecord( false );
        }

        protected override void Write( UnsafeString message )
        {
            // A null level means the record's level has no Serilog counterpart, and the record is
            // dropped without being written.
            var level = SerilogLoggingTypeSource.GetLogEventLevel( this.Level );

            if ( level == null )
            {
                return;
            }

            if ( ( this.SerilogOptions.IncludedSpecialProperties & SerilogSpecialProperties.Indent ) != 0 )
            {
                // Width is indent level times IndentSpaces, e.g. level 3 with IndentSpaces 2 gives
                // six spaces.
                this.properties.Add( new LogEventProperty( "Indent", new ScalarValue( new string( ' ', this.Context.IndentLevel * this.SerilogOptions.IndentSpaces ) ) ) );
            }

            // The timestamp is taken at write time, and the whole text, including placeholders and
            // doubled braces, is parsed here into the template.
            var logEvent = new LogEvent( DateTimeOffset.Now, level.Value, this.Exception, parser.Parse( message.ToString() ), this.properties );

            // The optional enricher sees the builder and the finished event before the logger
            // writes it, and can still change the event.
            this.SerilogOptions.LogEventEnricher?.Invoke( this, logEvent );

            ( (SerilogLoggingTypeSource) this.TypeSource ).Logger.Write( logEvent );
        }

        protected override void Reset()
        {
            base.Reset();
            // Both collections are emptied so the next record starts with no properties and no
            // reserved names.
            this.properties.Clear();
            this.propertyNames.Clear();
        }
    }
}
