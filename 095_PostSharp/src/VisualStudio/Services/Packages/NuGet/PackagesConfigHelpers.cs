/*
 * Reads the packages.config file next to a DTE project's file and turns its package entries into
 * DependencySpec values. ProcessPackageElements is the main entry point. It goes through
 * GetPackageElements, which gives an empty sequence when the file is missing, has no root or is
 * not valid XML. Each element is then converted by ToDependencySpec, and the first one that
 * matches the requested package is handed to a callback. Bad entries and XML errors are traced,
 * never thrown, so callers get defaultValue instead.
 */
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk;
using PostSharp.Settings;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;


namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
    internal static class PackagesConfigHelpers
    {
        internal static TResult ProcessPackageElements<TResult>(
            this EnvDTE.Project project, DependencySpec package, TResult defaultValue,
            Func<DependencySpec, TResult> processElement)
        {
            // Stops at the first matching element and returns the callback's result. If no element
            // matches, defaultValue is returned.
            try
            {
                foreach (var packageElement in project.GetPackageElements(package))
                {
                    try
                    {
                        var packageDependency = packageElement.ToDependencySpec();
                        if (package.Matches(packageDependency))
                        {
			                TraceUtility.TraceInformation("ProcessPackageElements: matches {0}", packageDependency.ToString());
                            return processElement(packageDependency);
                        }
                        TraceUtility.TraceInformation("ProcessPackageElements: doesn't match {0}", packageDependency.ToString());
                    }
                    catch (Exception e)
                    {
                        TraceUtility.TraceError(e.ToString());
                    }
                }
                return defaultValue;
            }
            catch (XmlException e)
            {
                TraceUtility.TraceError(e.ToString());
                return defaultValue;
            }
        }

        internal static string GetPackagesConfigPath(this EnvDTE.Project project)
        {
            string projectFolderPath;
            try
            {
                projectFolderPath = Path.GetDirectoryName(project.FileName);
            }
            catch (ArgumentException e)
            {
                throw new UserException(
                    $"The project file name '{project.FileName}' is not of a legal form.",
                    e);
            }

            // For a project at C:\src\App\App.csproj this gives C:\src\App\packages.config.
            return Path.Combine(projectFolderPath, "packages.config");
        }

        internal static bool HasPackagesConfig(this EnvDTE.Project project)
        {
            return File.Exists(project.GetPackagesConfigPath());
        }

        internal static IEnumerable<XElement> GetPackageElements(this EnvDTE.Project project, DependencySpec package)
        {
            var packagesConfigPath = project.GetPackagesConfigPath();
            if (!File.Exists(packagesConfigPath))
            {
                return Enumerable.Empty<XElement>();
            }

            try
            {
                var packagesConfig = XDocument.Load(packagesConfigPath);
                if (packagesConfig.Root == null)
                {
                    return Enumerable.Empty<XElement>();
                }
                // Returns every package element in the file. The package argument does not filter
                // them; matching happens in ProcessPackageElements.
                return packagesConfig.Root.Elements("package");
            }
            catch (XmlException e)
            {
                TraceUtility.TraceError(e.ToString());
                return Enumerable.Empty<XElement>();
            }
        }


        internal static DependencySpec ToDependencySpec(this XElement packageElement)
        {
            var packageId = packageElement.AttributeValue("id");
            var version = packageElement.AttributeValue("version");
            if (string.IsNullOrWhiteSpace(packageId) || string.IsNullOrWhiteSpace(version))
            {
                throw new InvalidOperationException(
                    $"Package id or version is not specified by package element {packageElement.ToString()}");
            }

            var package = packageId.Trim();
            version = version.Trim();
            // Prerelease suffixes are removed before parsing, so "4.2.1-beta" becomes "4.2.1". As
            // a result, a prerelease and its release produce the same Version.
            var dashIndex =version.IndexOf('-');
            if (dashIndex >= 0)
            {
                version = version.Substring(0, dashIndex);
            }
            
            
            // System.Version needs at least major.minor, so a value like "4" or a non-numeric part
            // throws here.
            var packageVersion = new Version(version);
            return new DependencySpec(package, packageVersion);
        }
    }
}
