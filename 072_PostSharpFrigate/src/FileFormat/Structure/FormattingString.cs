/*
 * Defines the binary layout of a formatting-string record: a header with the parameter count and a
 * template string reference, followed in memory by one FormattingStringParameterInfo per
 * parameter, a packing that ComputeSize and GetParameter both rely on. FormattingStringKey gives
 * value equality and hashing over a record id and kind.
 */
using System;
using System.Runtime.InteropServices;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Frigate.FileFormat.Structure
{
    internal struct FormattingStringKey : IEquatable<FormattingStringKey>
    {
        private readonly FormattingStringKind kind;
        private readonly long recordId;

        public FormattingStringKey(long recordId, FormattingStringKind kind)
        {
            this.recordId = recordId;
            this.kind = kind;
        }

        public override bool Equals( object obj ) => obj is FormattingStringKey && this.Equals( (FormattingStringKey) obj );

        public bool Equals( FormattingStringKey other ) => this.kind == other.kind && this.recordId == other.recordId;

        public override int GetHashCode() => ( unchecked( -1751387236 * -1521134295 ) + this.kind.GetHashCode() ) * -1521134295 + this.recordId.GetHashCode();

        /// <summary>
        /// A record id of 0 marks the null key.
        /// </summary>
        public bool IsNull => this.recordId == 0;

        public override string ToString() => $"{this.recordId:x}:{this.kind}";
    }

    [StructLayout( LayoutKind.Sequential )]
    internal struct FormattingStringParameterInfo
    {
        RecordReference name;
        RecordReference format;
        public short Index;
        /// <summary>
        /// Holds the bit position plus one of a single-flag SemanticParameterKind, with 0 for None.
        /// </summary>
        byte semantic;
        public FormattingStringParameterAttributes Attributes;

        public RecordReference<StringRecord> Name { get { return this.name; } set { this.name = value; } }

        public SemanticParameterKind Kind
        {
            get
            {
                // Example: a stored 3 gives 1 << 2, the flag value 4.
                return this.semantic == 0 ? 0 : (SemanticParameterKind) ( 1 << ( this.semantic - 1 ) );
            }

            set
            {
                if ( value == SemanticParameterKind.None )
                {
                    this.semantic = 0;
                }
                else
                {
                    // Finds the one bit equal to the whole value; a value with more than one bit
                    // set matches no position and leaves semantic unchanged.
                    for ( byte i = 0; i < 32; i++ )
                    {
                        if ( ( (byte) value & ( 1 << i ) ) == (int) value )
                        {
                            this.semantic = (byte)( i + 1 );
                            break;
                        }
                    }
                }
            }
        }
    }

    [StructLayout( LayoutKind.Sequential )]
    internal struct FormattingStringRecord : ILogFileRecord
    {
        public const char ParameterPlaceholderMagicChar = '\uE458';

        public short ParameterCount;
        RecordReference template;

        public RecordKind RecordKind { get { return RecordKind.FormattingString; } }

        /// <summary>
        /// Null because the size depends on ParameterCount; see ComputeSize.
        /// </summary>
        public int? FixedRecordSize { get { return null; } }

        public bool IsExtensible { get { return false; } }

        public RecordReference<StringRecord> Template { get { return this.template; } set { this.template = value; } }

        /// <summary>
        /// Example: with three parameters the size is the header size plus three parameter-info
        /// sizes.
        /// </summary>
        public static unsafe int ComputeSize( int parameterCount )
        {
            return sizeof(FormattingStringRecord) + parameterCount * sizeof(FormattingStringParameterInfo);
        }

        /// <summary>
        /// record + 1 skips one whole header to reach the first parameter; there is no bounds
        /// check, so index must be below ParameterCount.
        /// </summary>
        public static unsafe FormattingStringParameterInfo* GetParameter( FormattingStringRecord* record, int index )
        {
            return (FormattingStringParameterInfo*) ( (byte*) ( record + 1 ) + index * sizeof(FormattingStringParameterInfo) );
        }
    }
}
