/*
 * When the module loads inside a process named XDesProc, hooks assembly resolution so that a
 * failed load is answered with an already-loaded assembly whose identity matches the request; in
 * any other process nothing is registered.
 */
using System;
using PostSharp.Aspects;
using PostSharp.HQ.UserInterface;
using System.Reflection;
using System.Linq;

namespace PostSharp.HQ
{
    class ModuleInitializer
    {
        [ModuleInitializer(0)]
        public static void Initialize()
        {
            if (string.Equals(
                System.Diagnostics.Process.GetCurrentProcess().ProcessName,
                "XDesProc",
                StringComparison.OrdinalIgnoreCase) )
            {

                AppDomain.CurrentDomain.AssemblyResolve +=new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            }
        }

        static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            AssemblyName name = new AssemblyName(args.Name);

            // Returns null when no loaded assembly matches, so the load fails as usual.
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => AssemblyName.ReferenceMatchesDefinition(name, a.GetName()));
        }
    }
}
