/*
 * Immutable value describing a source span: a file path plus start and end line/character pairs,
 * as read from the location database by SymbolLocationDbReader. Equality compares all five fields,
 * using ordinal string comparison on the path. The hash mixes the same five fields, so equal
 * values always hash alike, and ToString renders the span for diagnostics.
 */
using System;
using System.Reflection;

namespace PostSharp.Sdk.Extensibility.SymbolLocationDb
{
    [Obfuscation( Exclude = true )]
    internal struct FileLinePosition : IEquatable<FileLinePosition>
    {
        public readonly string FilePath;
        public readonly int LineStart;
        public readonly int CharacterStart;
        public readonly int LineEnd;
        public readonly int CharacterEnd;

        public FileLinePosition( string filePath, int lineStart, int characterStart, int lineEnd, int characterEnd )
        {
            this.FilePath = filePath;
            this.LineStart = lineStart;
            this.CharacterStart = characterStart;
            this.LineEnd = lineEnd;
            this.CharacterEnd = characterEnd;
        }

        #region IEquatable Members

        public bool Equals( FileLinePosition other ) 
            => FilePath == other.FilePath && LineStart == other.LineStart && CharacterStart == other.CharacterStart && LineEnd == other.LineEnd && CharacterEnd == other.CharacterEnd;

        #endregion

        #region Object Members


        public override bool Equals( object obj )
        {
            if ( obj is FileLinePosition val )
                return Equals( val );
            return false;
        }

        public override int GetHashCode()
        {
            // A null path contributes 0, so two positions with null paths still compare and hash
            // equal. Multiplying by 397 before each XOR keeps field order significant, so spans
            // [1,2-3,4] and [2,1-3,4] generally hash differently.
            var hashCode = FilePath != null ? FilePath.GetHashCode() : 0;
            hashCode = (hashCode * 397) ^ LineStart.GetHashCode();
            hashCode = (hashCode * 397) ^ CharacterStart.GetHashCode();
            hashCode = (hashCode * 397) ^ LineEnd.GetHashCode();
            hashCode = (hashCode * 397) ^ CharacterEnd.GetHashCode();
            return hashCode;
        }

        public override string ToString()
        {
            return $"{this.FilePath}, [{this.LineStart},{this.CharacterStart}-{this.LineEnd},{this.CharacterEnd}]";
        }

        #endregion //Object Members
    }
}
