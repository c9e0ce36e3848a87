/*
 * Reads a string record from a log page, which holds either plain characters or a formatted
 * fragment built from a template record and serialized arguments. ToString returns plain text
 * directly. Otherwise it rebuilds the text by replacing each placeholder character of the template
 * with the next argument, quoted when the template's parameter says so. Equality compares record
 * addresses, so two records with the same text are not equal.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;
using System;
using System.Text;

namespace PostSharp.Frigate.FileFormat.Model
{
    public readonly unsafe struct StringModel : IEquatable<StringModel>, IModel
    {
        private readonly RecordAddress<StringRecord> address;

        public bool IsNull => this.address.IsNull;

        public static StringModel Null => default;

        internal LogFilePage Page => this.address.Page;

        RecordAddress IModel.Address => this.address;

        internal StringModel( RecordAddress<StringRecord> address )
        {
            this.address = address;
        }

        public override string ToString()
        {
            if ( this.IsNull )
            {
                return null;
            }

            // Only the UtfChars subkind is read as plain text; any other subkind takes the
            // template path below.
            if ( this.address.Header->RecordSubkind == (int) StringRecordSubkind.UtfChars )
            {
                return this.address.Page.ReadString( this.address );
            }

            var stringBuilder = new StringBuilder();
            // The record payload begins with a reference to its FormattingStringRecord template.
            var template = this.address.Page.GetRecordAddress<FormattingStringRecord>( (RecordReference<FormattingStringRecord>) ( *(RecordReference*) this.address.Value ) );
            var templateValue = template.Page.GetRecordAddress( template.Value->Template );
            var args = new FormattingStringArgumentCollection( this.address ).GetEnumerator();

            var pointer = (char*) templateValue.Value;
            var parameterIndex = 0;

            // RecordSize is in bytes and each char takes 2, and the loop stops one char early. A
            // 12-byte template therefore scans indexes 0 to 4.
            for ( int i = 0; i < templateValue.Header->RecordSize / 2 - 1; i++ )
            {
                var c = pointer[i];

                // Each placeholder consumes the next argument. parameterIndex advances with it, so
                // the Quote attribute read belongs to that argument.
                if ( c == '\uE458' )
                {
                    if ( args.MoveNext() )
                    {
                        bool quote = ( FormattingStringRecord.GetParameter( template.Value, parameterIndex )->Attributes & FormattingStringParameterAttributes.Quote ) != 0;
                        stringBuilder.Append( args.Current.ToString( quote ) ?? "null" );
                        parameterIndex++;
                    }
                    else
                    {
                        // When the template has more placeholders than stored arguments, the word
                        // overflow is written in place of each missing value.
                        stringBuilder.Append( "overflow" );
                    }
                }
                else
                {
                    stringBuilder.Append( c );
                }
            }

            return stringBuilder.ToString();

        }

        public bool Equals( StringModel other ) => this.address.Equals( other.address );

        public override int GetHashCode() => this.address.GetHashCode();

        public override bool Equals( object obj ) => obj is StringModel other && this.Equals( other );

        public static bool operator ==( StringModel a, StringModel b ) => a.Equals( b );

        public static bool operator !=( StringModel a, StringModel b ) => !a.Equals( b );

        public bool Contains( string substring )
        {
            if ( this.IsNull )
            {
                return false;
            }

            throw new NotImplementedException();
        }

        public bool IsFormattedString => this.address.Header->RecordSubkind == (int) StringRecordSubkind.FormattedFragment;

        /// <summary>
        /// Returns a default model for anything other than the FormattedFragment subkind.
        /// </summary>
        public FormattedStringModel AsFormattedString()
        {
            if ( !this.IsFormattedString )
            {
                return default;
            }

            return new FormattedStringModel( this.address );
        }

    }
}
