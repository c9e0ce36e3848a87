/*
 * Reads the packages.config file beside a Visual Studio project and looks for a package entry that
 * matches a given dependency. GetPackageElements loads the file and yields its package elements.
 * ToDependencySpec turns each element into an id and numeric version. ProcessPackageElements runs
 * the callback on the first matching entry and returns its result, or the default value. Malformed
 * entries are traced and skipped, and unreadable XML gives an empty result. A project file name
 * that is not a legal path still raises UserException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using EnvDTE;
using PostSharp.HQ;
using PostSharp.Sdk;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.NuGet
{
    internal static class PackagesConfigHelpers
    {
        internal static TResult ProcessPackageElements<TResult>(Project project, DependencySpec package, TResult defaultValue, Func<DependencySpec, TResult> processElement)
        {
            try
            {
                // The UserException from GetPackageElements is not an XmlException, so it
                // propagates to the caller.
                foreach (var packageElement in GetPackageElements(project, package))
                {
                    // Any failure converting one element is traced, and the scan moves on to the
                    // next element.
                    try
                    {
                        var packageSpec = packageElement.ToDependencySpec();
                        if (package.Matches(packageSpec))
                        {
                            TraceUtility.TraceInformation("ProcessPackageElements: matches {0}", packageSpec);
                            // Only the first match is processed; later elements are not examined.
                            return processElement(packageSpec);
                        }
                        else
                        {
                            TraceUtility.TraceInformation("ProcessPackageElements: doesn't match {0}", packageSpec);
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceUtility.TraceError(ex.ToString());
                    }
                }
                return defaultValue;
            }
            catch (XmlException ex)
            {
                TraceUtility.TraceError(ex.ToString());
                return defaultValue;
            }
        }

        internal static IEnumerable<XElement> GetPackageElements(Project project, DependencySpec package)
        {
            string projectDir;
            try
            {
                projectDir = Path.GetDirectoryName(project.FileName);
            }
            catch (ArgumentException ex)
            {
                throw new UserException(string.Format("The project file name '{0}' is not of a legal form.", project.FileName), ex);
            }
            // The file must sit in the project's own directory. If it is absent, the result is
            // empty.
            var packageConfigPath = Path.Combine(projectDir, "packages.config");
            if (!File.Exists(packageConfigPath))
            {
                return Enumerable.Empty<XElement>();
            }
            try
            {
                XDocument packagesConfigXDocument;
                // DTDs are prohibited and no resolver is set. A document with a DOCTYPE therefore
                // raises XmlException, which the catch below turns into an empty result.
                using (var reader = XmlReader.Create(packageConfigPath, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    packagesConfigXDocument = XDocument.Load(reader);
                }
                if (packagesConfigXDocument.Root == null)
                {
                    return Enumerable.Empty<XElement>();
                }
                // Only direct children of the root named "package" with no namespace are returned.
                return packagesConfigXDocument.Root.Elements("package");

            }
            catch (XmlException ex)
            {
                TraceUtility.TraceError(ex.ToString());
                return Enumerable.Empty<XElement>();
            }
        }

        internal static DependencySpec ToDependencySpec(this XElement packageElement)
        {
            var id = packageElement.AttributeValue("id");
            var version = packageElement.AttributeValue("version");
            // This exception is caught by ProcessPackageElements, which skips the element.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(version))
            {
                throw new InvalidOperationException($"Package id or version is not specified by package element {packageElement}");
            }

            id = id.Trim();
            version = version.Trim();
            // Any prerelease suffix is dropped, e.g. "4.2.1-beta3" becomes "4.2.1". Build metadata
            // such as "+abc" is not removed, so Version rejects it.
            int indexOfChar = version.IndexOf('-');
            if (indexOfChar >= 0)
                version = version.Substring(0, indexOfChar);

            // Version needs two to four numeric parts. A value like "5" throws here, and the
            // element is then skipped by the caller's catch.
            var packageVersion = new Version(version);
            return new DependencySpec(id, packageVersion);
        }
    }
}
