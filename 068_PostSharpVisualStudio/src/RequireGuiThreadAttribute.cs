/*
 * An aspect that checks, on every entry to the target method, that the calling thread is the GUI
 * thread, and throws InvalidOperationException when it is not.
 */
using System;
using System.Linq;
using EnvDTE;
using EnvDTE80;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Serialization;
using PostSharp.Serialization;
using PostSharp.Settings;

namespace PostSharp.VisualStudio
{
    /// <summary>
    /// Ordered before the exception handler aspect, so the thread check is woven to run first.
    /// </summary>
    [AspectTypeDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, typeof ( ExceptionHandlerAttribute ) )]
    [LinesOfCodeAvoided(1)]
    [OnMethodBoundaryAspectConfiguration(SerializerType=typeof(MsilAspectSerializer))]
    
    public sealed class RequireGuiThreadAttribute : OnMethodBoundaryAspect
    {
        public override void OnEntry(MethodExecutionArgs args)
        {
            if (!GuiThreadHelper.IsGuiThread())
                throw new InvalidOperationException("This method must be invoked from the GUI thread.");
        }
    }

}
