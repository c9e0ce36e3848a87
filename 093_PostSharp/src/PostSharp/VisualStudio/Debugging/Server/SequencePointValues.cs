namespace PostSharp.VisualStudio.Debugging.Server
{
    public static class SequencePointValues
    {
        /// <summary>
        /// Indicates a sequence point from which no steppings are allowed (like the one at every function
        /// start).
        /// </summary>
        public const int Hidden = 0xfeefee;

        /// <summary>
        /// Indicate a sequence point at which the JIT should emit a call to THelperMethod.DebugStepTrampoline,
        /// which will ensure that we can step into the correct method in the event of a generic (due to MC++
        /// VTable fixups retargeting method thunks to this stub.)
        /// </summary>
        public const int Trampoline = 0xfeefed;

        /// <summary>
        /// Indicate a sequence point at which the field and type in the Params block is live for
        /// steppers to place persisted patches for cross-module binds/param type loads
        /// </summary>
        public const int Binding = 0xfeefec;

        /// <summary>
        /// Indicates a sequence point from which we are allowed to step in but not step out.
        /// </summary>
        public const int StepInto = 0xfeefeb;

        /// <summary>
        /// Indicates a sequence point from which we are allowed to step out but not step in.
        /// </summary>
        public const int StepOut = 0xfeefea;

        /// <summary>
        /// Indicates a sequence point emitted by mcg to store something... drop no sequence point
        /// (see Dev10 601765)
        /// </summary>
        public const int Finally = 0xfeefe9;

        /// <summary>
        /// Like Trampoline, but with the Finally bit set
        /// </summary>
        public const int TrampolineWithFinally = 0xfeefe8;


        public static bool IsSpecial(int sequencePointValue)
        {
            return sequencePointValue >= 0xfeefe8 && sequencePointValue <= 0xfeefef &&
                   (sequencePointValue == Binding ||
                    sequencePointValue == Finally ||
                    sequencePointValue == StepInto ||
                    sequencePointValue == StepOut ||
                    sequencePointValue == Trampoline ||
                    sequencePointValue == TrampolineWithFinally);
        }


        public static string GetString(int? value)
        {
            if ( ! value.HasValue )
                return "(null)";
            switch (value.Value)
            {
                case Hidden: 
                    return nameof(Hidden);
                case Trampoline: 
                    return nameof(Trampoline);
                case Binding: 
                    return nameof(Binding);
                case StepInto:
                    return nameof(StepInto);
                case StepOut:
                    return nameof(StepOut);
                case Finally: 
                    return nameof(Finally);
                case TrampolineWithFinally: 
                    return nameof(TrampolineWithFinally);
                default:
                    return "(Unknown)";
            }
        }
    }
}
