/*
 * Reads a string record whose payload begins with a reference to a formatting-string record, and
 * splits that record's template into text and parameter tokens. GetTokens walks the template one
 * character at a time, collecting literal runs in a builder. At each placeholder character it
 * emits the pending text, then the next value taken from Parameters.
 */
using System.Collections.Generic;
using System.Text;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.FileFormat.Model
{
    /// <summary>
    /// A <see cref="StringRecord"/> that contains <i>parameters</i> (<see cref="EnumerableArrayModel{TModel}"/> in its payload).
    /// <para>
    /// The interpretation of parameters is left to consumers, depending on the first character of the string.
    /// </para>
    /// </summary>
    public readonly struct FormattedStringModel
    {
        private readonly RecordAddress<StringRecord> address;

        internal FormattedStringModel( RecordAddress<StringRecord> address )
        {
            this.address = address;
        }

        public bool IsNull => this.address.IsNull;

        /// <summary>
        /// Reinterprets the first bytes of the string record's payload as a typed reference to the
        /// formatting-string record, then resolves it through the page.
        /// </summary>
        private unsafe RecordAddress<FormattingStringRecord> FormattingString =>
            this.address.Page.GetRecordAddress( *(RecordReference<FormattingStringRecord>*) this.address.Value );

        public FormattingStringParameterCollection Parameters => new FormattingStringParameterCollection( this.address );

        public unsafe string Template => this.FormattingString.Page.ReadString( this.FormattingString.Value->Template );

        public IReadOnlyList<object> GetTokens()
        {
            var parameters = this.Parameters;
            // Sized for one text run before each parameter plus a trailing run.
            var tokens = new List<object>( parameters.Count * 2 + 1 );
            var stringBuilder = new StringBuilder();

            void FlushStringBuilder()
            {
                if ( stringBuilder.Length > 0 )
                {
                    tokens.Add( stringBuilder.ToString() );
                    stringBuilder.Length = 0;
                }
            }

            var parameterEnumerator = parameters.GetEnumerator();
            foreach ( var c in this.Template )
            {
                // Characters at or above this code point act as placeholders, and each one
                // consumes the next parameter in order.
                if ( c >= 0xE458 )
                {
                    FlushStringBuilder();

                    if ( parameterEnumerator.MoveNext() )
                    {
                        tokens.Add( parameterEnumerator.Current );
                    }
                    else
                    {
                        // If the template has more placeholders than there are parameters, the
                        // literal text "overflow" takes the place of each missing value.
                        tokens.Add( "overflow" );
                    }
                }
                else
                {
                    stringBuilder.Append( c );
                }
            }

            FlushStringBuilder();

            return tokens;
        }
    }
}
