/*
 * Describes one IL offset mapped to a source document span, where special marker values stored in
 * StartLine flag points that map to no real source line. The predicates and ToString classify a
 * point solely by its StartLine. Equality and hashing take in all six fields, so two points are
 * equal only when offset, document and full span all match.
 */
using System;

namespace PostSharp.VisualStudio.Debugging.Common.Reflection
{
    [Serializable]
    public struct SequencePoint : IEquatable<SequencePoint>
    {
        /// <summary>
        /// Marker values stored in StartLine in place of a real line number.
        /// </summary>
        public const int Hidden = 0x00FEEFEE;
        public const int Trampoline = 0x00FEEFED;
        public const int Binding = 0x00FEEFEC;
        public const int StepInto = 0x00FEEFEB;
        public const int StepOut = 0x00FEEFEA;
        public const int Finally = 0x00FEEFE9;
        public const int TrampolineWithFinally = 0x00FEEFE8;

        public readonly int Offset;
        public readonly string Document;
        public readonly int StartLine, StartColumn, EndLine, EndColumn;

        public SequencePoint( int offset, string document, int startLine, int startColumn, int endLine, int endColumn )
        {
            this.Offset = offset;
            this.Document = document;
            this.StartLine = startLine;
            this.StartColumn = startColumn;
            this.EndLine = endLine;
            this.EndColumn = endColumn;
        }

        public bool IsDebuggerSpecial()
        {
            // The range test is a quick filter before the exact comparisons; Hidden is not in the
            // list, so a hidden point returns false here and is tested by IsHidden instead.
            return this.StartLine >= 0x00FEEFE0 && this.StartLine <= 0x00FEEFEF &&
                   (this.StartLine == Trampoline ||
                    this.StartLine == Binding ||
                    this.StartLine == StepInto ||
                    this.StartLine == StepOut ||
                    this.StartLine == Finally ||
                    this.StartLine == TrampolineWithFinally);
        }

        public bool IsHidden()
        {
            return this.StartLine == Hidden;
        }

        public bool IsBinding()
        {
            return this.StartLine == Binding;
        }

        public bool IsFinally()
        {
            return this.StartLine == Finally;
        }

        public bool IsStepInto()
        {
            return this.StartLine == StepInto;
        }

        public bool IsStepOut()
        {
            return this.StartLine == StepOut;
        }

        public bool IsTrampoline()
        {
            return this.StartLine == Trampoline;
        }

        public bool IsTrampolineWithFinally()
        {
            return this.StartLine == TrampolineWithFinally;
        }

        public override string ToString()
        {
            switch ( this.StartLine )
            {
                case Hidden:
                    return "Hidden";
                case Trampoline:
                    return "Trampoline";
                case Binding:
                    return "Binding";
                case StepInto:
                    return "StepInto";
                case StepOut:
                    return "StepOut";
                case Finally:
                    return "Finally";
                case TrampolineWithFinally:
                    return "TrampolineWithFinally";
                default:
                    // Real points print as document and start line only, for example "a.cs:12";
                    // columns, end position and offset are left out.
                    return string.Format( "{0}:{1}", this.Document, this.StartLine );
            }
        }

        public override bool Equals( object obj )
        {
            if ( ReferenceEquals( null, obj ) ) return false;
            // Any object that is not a SequencePoint, null included, is unequal; a match is
            // unboxed and compared field by field.
            return obj is SequencePoint && Equals( (SequencePoint) obj );
        }

        public bool Equals( SequencePoint other )
        {
            // string.Equals compares documents ordinally and treats two null documents as equal.
            return this.Offset == other.Offset && string.Equals( this.Document, other.Document ) && this.StartLine == other.StartLine && this.StartColumn == other.StartColumn && this.EndLine == other.EndLine && this.EndColumn == other.EndColumn;
        }

        public override int GetHashCode()
        {
            // Overflow wraps instead of throwing. For Offset = 1 and a null Document, the second
            // step gives (1 * 397) ^ 0 = 397, and each later field is mixed in the same way.
            unchecked
            {
                int hashCode = this.Offset;
                hashCode = ( hashCode * 397 ) ^ ( this.Document != null ? this.Document.GetHashCode() : 0 );
                hashCode = ( hashCode * 397 ) ^ this.StartLine;
                hashCode = ( hashCode * 397 ) ^ this.StartColumn;
                hashCode = ( hashCode * 397 ) ^ this.EndLine;
                hashCode = ( hashCode * 397 ) ^ this.EndColumn;
                return hashCode;
            }
        }
    }
}
