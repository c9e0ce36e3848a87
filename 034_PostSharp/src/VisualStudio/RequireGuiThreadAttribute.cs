/*
 * Aspect that throws when the method it is applied to is entered or resumed anywhere but the
 * Visual Studio main thread. OnEntry and OnResume both call the same CheckAccess guard. The check
 * therefore repeats each time an async or iterator method continues after a suspension, not only
 * on the first call.
 */
using System;
using Microsoft.VisualStudio.Shell;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Settings;

namespace PostSharp.VisualStudio
{
    /// <summary>
    /// These ordering dependencies place this aspect after ProfileAttribute and after aspects in
    /// the validation role, when they are applied to the same method.
    /// </summary>
    [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof ( ProfileAttribute ) )]
    [AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, StandardRoles.Validation )]
    [LinesOfCodeAvoided( 1 )]
    [OnMethodBoundaryAspectConfiguration( SerializerType = typeof ( MsilAspectSerializer ) )]
    public sealed class RequireGuiThreadAttribute : OnMethodBoundaryAspect
    {
        /// <summary>
        /// The optimization flags declare that this advice reads and writes nothing in args, since
        /// the check only looks at the current thread.
        /// </summary>
        [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.StepOut )]
        [MethodExecutionAdviceOptimization( MethodExecutionAdviceOptimizations.IgnoreGetMethod | MethodExecutionAdviceOptimizations.IgnoreSetFlowBehavior |
                                            MethodExecutionAdviceOptimizations.IgnoreGetArguments | MethodExecutionAdviceOptimizations.IgnoreSetArguments |
                                            MethodExecutionAdviceOptimizations.IgnoreGetInstance | MethodExecutionAdviceOptimizations.IgnoreSetInstance |
                                            MethodExecutionAdviceOptimizations.IgnoreGetException | MethodExecutionAdviceOptimizations.IgnoreGetReturnValue |
                                            MethodExecutionAdviceOptimizations.IgnoreSetReturnValue | MethodExecutionAdviceOptimizations.IgnoreGetMethodExecutionTag |
                                            MethodExecutionAdviceOptimizations.IgnoreSetMethodExecutionTag | MethodExecutionAdviceOptimizations.IgnoreGetYieldValue |
                                            MethodExecutionAdviceOptimizations.IgnoreSetYieldValue | MethodExecutionAdviceOptimizations.IgnoreGetDeclarationIdentifier |
                                            MethodExecutionAdviceOptimizations.IgnoreEventArgs )]
        public override void OnEntry( MethodExecutionArgs args )
        {
            CheckAccess();
        }

        /// <summary>
        /// This is the same guard as OnEntry, applied when a suspended method resumes. Without it,
        /// an async method could continue on a background thread unnoticed.
        /// </summary>
        [MethodExecutionAdviceOptimization( MethodExecutionAdviceOptimizations.IgnoreGetMethod | MethodExecutionAdviceOptimizations.IgnoreSetFlowBehavior |
                                            MethodExecutionAdviceOptimizations.IgnoreGetArguments | MethodExecutionAdviceOptimizations.IgnoreSetArguments |
                                            MethodExecutionAdviceOptimizations.IgnoreGetInstance | MethodExecutionAdviceOptimizations.IgnoreSetInstance |
                                            MethodExecutionAdviceOptimizations.IgnoreGetException | MethodExecutionAdviceOptimizations.IgnoreGetReturnValue |
                                            MethodExecutionAdviceOptimizations.IgnoreSetReturnValue | MethodExecutionAdviceOptimizations.IgnoreGetMethodExecutionTag |
                                            MethodExecutionAdviceOptimizations.IgnoreSetMethodExecutionTag | MethodExecutionAdviceOptimizations.IgnoreGetYieldValue |
                                            MethodExecutionAdviceOptimizations.IgnoreSetYieldValue | MethodExecutionAdviceOptimizations.IgnoreGetDeclarationIdentifier |
                                            MethodExecutionAdviceOptimizations.IgnoreEventArgs )]
        [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.StepOut )]
        public override void OnResume( MethodExecutionArgs args )
        {
            CheckAccess();
        }

        /// <summary>
        /// Throws instead of switching threads, so the caller sees the failure at once rather than
        /// the method running on the wrong thread.
        /// </summary>
        private static void CheckAccess()
        {
            // ThreadHelper.CheckAccess is true only on the main UI thread. A call from a
            // thread-pool thread fails here, for example code resumed after an await without a
            // switch back to the main thread.
            if ( !ThreadHelper.CheckAccess() )
            {
                throw new InvalidOperationException( "This method must be invoked from the GUI thread." );
            }
        }
    }
}
