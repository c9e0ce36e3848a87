/*
 * Aspect that makes marked methods throw InvalidOperationException when entered from any thread
 * other than the one that called Initialize. Before Initialize runs, guiThread is null and no
 * check happens.
 */
using System;
using System.Linq;
using System.Threading;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Serialization;

namespace PostSharp.VisualStudio
{
    [OnMethodBoundaryAspectConfiguration( SerializerType = typeof (MsilAspectSerializer))]
    public sealed class RequireGuiThreadAttribute : OnMethodBoundaryAspect
    {

        /// <summary>
        /// Static, so one recorded thread is shared by every use of the aspect.
        /// </summary>
        private static Thread guiThread;

        public static void Initialize()
        {
            guiThread = Thread.CurrentThread;
        }

        public override void OnEntry( MethodExecutionArgs args )
        {
            if (guiThread != null && guiThread != Thread.CurrentThread )
            {
                throw new InvalidOperationException("This method must be invoked from the GUI thread.");
            }
        }
    }
}
