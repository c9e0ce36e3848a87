/*
 * Copies the two debugger flags from an IDebuggerOptions source into readonly fields, so readers
 * keep the values from construction time even if the source changes later.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.Aspects;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.Package.Services.Debugger
{
    [ImmutableAttribute]
    sealed class CachedDebuggerOptions : IImmutable
    {
        public readonly bool StepOverAspects;

        public readonly bool FilterCallStack;

        /// <summary>
        /// The options argument must not be null, because both flags are read from it here.
        /// </summary>
        public CachedDebuggerOptions( IDebuggerOptions options )
        {
            this.StepOverAspects = options.StepOverAspects;
            this.FilterCallStack = options.FilterCallStack;
        }
    }
}
