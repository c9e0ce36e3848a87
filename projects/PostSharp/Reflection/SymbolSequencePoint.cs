namespace PostSharp.Reflection
{
    /// <summary>
    /// A sequence point of the debugging symbols: the source span of the instructions that start at an IL offset.
    /// Start lines from <c>0xFEEFE8</c> to <c>0xFEEFEE</c> are not source lines but marks that the debugger
    /// extension reads (hidden code, binding calls, trampolines, step-into and step-out points).
    /// </summary>
    public sealed class SymbolSequencePoint
    {
        private const int HiddenLine = 0xFEEFEE;
        private const int TrampolineLine = 0xFEEFED;
        private const int BindingLine = 0xFEEFEC;
        private const int StepIntoLine = 0xFEEFEB;
        private const int StepOutLine = 0xFEEFEA;
        private const int FinallyLine = 0xFEEFE9;
        private const int TrampolineWithFinallyLine = 0xFEEFE8;

        public static readonly SymbolSequencePoint Hidden = Special( HiddenLine );
        public static readonly SymbolSequencePoint Trampoline = Special( TrampolineLine );
        public static readonly SymbolSequencePoint Binding = Special( BindingLine );
        public static readonly SymbolSequencePoint StepInto = Special( StepIntoLine );
        public static readonly SymbolSequencePoint StepOut = Special( StepOutLine );
        public static readonly SymbolSequencePoint Finally = Special( FinallyLine );
        public static readonly SymbolSequencePoint TrampolineWithFinally = Special( TrampolineWithFinallyLine );

        /// <summary>
        /// Creates a sequence point read from debugging symbols.
        /// </summary>
        /// <param name="tag">Data that the symbol reader keeps with the sequence point (may be <c>null</c>).</param>
        public SymbolSequencePoint( int offset, int startLine, int startColumn, int endLine, int endColumn, ISourceDocument sourceDocument, object tag )
        {
            this.Offset = offset;
            this.StartLine = startLine;
            this.StartColumn = startColumn;
            this.EndLine = endLine;
            this.EndColumn = endColumn;
            this.SourceDocument = sourceDocument;
            this.Tag = tag;
        }

        /// <summary>
        /// Creates a copy of a sequence point (to be emitted at another offset).
        /// </summary>
        public SymbolSequencePoint( SymbolSequencePoint other )
            : this( other.Offset, other.StartLine, other.StartColumn, other.EndLine, other.EndColumn, other.SourceDocument, other.Tag )
        {
        }

        private static SymbolSequencePoint Special( int line )
        {
            return new SymbolSequencePoint( -1, line, 0, line, 0, null, null );
        }

        public int Offset { get; }

        public int StartLine { get; }

        public int StartColumn { get; }

        public int EndLine { get; }

        public int EndColumn { get; }

        public ISourceDocument SourceDocument { get; }

        public object Tag { get; }

        public bool IsHidden => this.StartLine == HiddenLine;

        /// <summary>
        /// Gets whether the start line is one of the marks for the debugger extension (other than hidden).
        /// </summary>
        public bool IsSpecial => this.StartLine >= TrampolineWithFinallyLine && this.StartLine < HiddenLine;

        public override string ToString()
        {
            if ( this.IsHidden )
                return "Hidden";

            if ( this.IsSpecial )
                return string.Format( "0x{0:x}", this.StartLine );

            return string.Format( "{0}({1},{2})-({3},{4})", this.SourceDocument?.FileName, this.StartLine, this.StartColumn, this.EndLine, this.EndColumn );
        }
    }
}
