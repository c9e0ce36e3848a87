/*
 * Decides whether a target framework counts as .NET Core, from a framework interface, an XML
 * element or a FrameworkName, with every overload leading to the same test. It also lists the
 * resolved reference paths of a project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Xml.Linq;
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.CodeModel.BindingMaps.Frameworks
{
    public static class NetCoreFrameworkHelper
    {
        private static readonly Version dotnet5Version = new Version(5, 0);

        private static bool Test(string name, Version version)
        {
            // NETCoreApp and NetStandard match whatever their version is.
            if (TargetFrameworkFamily.NETCoreApp.Equals(name) || TargetFrameworkFamily.NetStandard.Equals(name))
            {
                return true;
            }

            // The == operator compares all four Version parts, so "5.0" matches but "5.0.0" (build
            // 0 instead of -1) does not. A null version also fails.
            if (TargetFrameworkFamily.NetCore.Equals(name) || TargetFrameworkFamily.NetPortable.Equals(name))
            {
                // ".NETCore" and ".NETPortable" work only for .NET 5.0.
                return version == dotnet5Version;
            }

            return false;
        }

        public static bool IsNetCore(ITargetFramework targetFramework)
        {
            return Test(targetFramework.TargetFrameworkFamily.Value, targetFramework.Version);
        }

        public static bool IsNetCore(XElement frameworkElement)
        {
            // The element is first read into a FrameworkName and then checked by the overload
            // below.
            var frameworkName = FrameworkNameReader.PGetFrameworkName(frameworkElement);
            return IsNetCore(frameworkName);
        }

        public static bool IsNetCore(FrameworkName frameworkName)
        {
            return Test(frameworkName.Identifier, frameworkName.Version);
        }

        public static IEnumerable<string> GetReferenceLibraries(Project project)
        {
            var property = project.Properties.GetProperty("ResolvedReferences");
            // A missing, empty or whitespace-only property yields no items.
            if (property == null || string.IsNullOrWhiteSpace(property.Value))
            {
                yield break;
            }

            // The value is split on '|' and then on ';', and blank pieces are dropped without
            // trimming the others. For example, "a.dll;b.dll|c.dll" yields a.dll, b.dll, c.dll,
            // and the results are produced lazily as the caller enumerates them.
            foreach (var item in property.Value.Split('|').SelectMany(x => x.Split(';')).Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                yield return item;
            }
        }
    }
}
