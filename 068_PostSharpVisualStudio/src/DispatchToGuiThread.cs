/*
 * Intercepts each call to a target method and runs its body through the Visual Studio shell's
 * UI-thread helper; the dependency attribute orders this aspect before validation-role aspects.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Serialization;

namespace PostSharp.VisualStudio
{
    /// <summary>
    /// Dispatches a method to the UI thread.
    /// </summary>
    [LinesOfCodeAvoided( 1 )]
    [AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.Validation )]
    [MethodInterceptionAspectConfiguration(SerializerType = typeof(MsilAspectSerializer))]
    public sealed class DispatchToGuiThread : MethodInterceptionAspect
    {
        /// <summary>
        /// These internal options ask PostSharp to inline the interception advice and to step over
        /// it when debugging.
        /// </summary>
        [PostSharp.Aspects.Internals.MethodInterceptionAdviceOptimization(PostSharp.Aspects.Internals.MethodInterceptionAdviceOptimizations.Inline), PostSharp.Aspects.Internals.DebuggerAspectMethod(PostSharp.Aspects.Internals.DebuggerStepOverAspectBehavior.StepOver)]
        public override void OnInvoke( MethodInterceptionArgs args )
        {
            // Proceed runs the original method body, and any later aspects, inside the helper's
            // Invoke call rather than on the calling thread.
            Microsoft.VisualStudio.Shell.ThreadHelper.Generic.Invoke( new Action( args.Proceed ) );
        }    
    }
}
