/*
 * Loads an optional shared-project helper by type name from this assembly at runtime; any failure
 * leaves SharedProjectUtilities null, and DteHelpers.GetImportingProjects then throws for shared
 * projects.
 */
using System;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace PostSharp.VisualStudio.Utils
{
    public static class OptionalServices
    {
        public static ISharedProjectUtilities SharedProjectUtilities { get; private set; }

        public static void Initialize(Version version)
        {
            try
            {
                // The type is created from this assembly's own name, and the returned handle is
                // unwrapped to get the instance.
                SharedProjectUtilities = (ISharedProjectUtilities)Activator.CreateInstance(typeof(OptionalServices).Assembly.GetName().Name,
                                              "PostSharp.VisualStudio.SharedProjectUtilities").Unwrap();
            }
            catch 
            {
               
            }
           }
    }
}
