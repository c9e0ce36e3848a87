using PostSharp.Settings;
using PostSharp.VisualStudio.Utils;
using PostSharp.Aspects;
using System;

namespace PostSharp.VisualStudio
{
    /// <summary>
    /// This aspect verifies that the aspected method is not run from outside the 
    /// gui thread, and throws an <see cref="System.InvalidOperationException"/>
    /// otherwise.
    /// </summary>
    [Aspects.Configuration.OnMethodBoundaryAspectConfiguration(SerializerType = typeof(Aspects.Serialization.MsilAspectSerializer))]
    [AspectTypeDependency(Aspects.Dependencies.AspectDependencyAction.Order, Aspects.Dependencies.AspectDependencyPosition.After, typeof(ExceptionHandlerAttribute))]
    [LinesOfCodeAvoided(1)]
    public sealed class RequireGuiThreadAttribute : OnMethodBoundaryAspect
    {
        public override void OnEntry( MethodExecutionArgs args )
        {
            if ( !GuiThreadHelper.IsGuiThread() )
            {
                throw new InvalidOperationException( "This method must be invoked from the GUI thread." );
            }
        }
    }
}
