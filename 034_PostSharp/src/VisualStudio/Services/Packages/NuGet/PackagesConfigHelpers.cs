/*
 * Reads the packages.config file that sits beside a Visual Studio project and turns its package
 * entries into dependency specs. GetPackagesConfigPath locates the file and GetPackageElements
 * loads its package elements. ToDependencySpec parses each element, and ProcessPackageElements
 * applies a callback to the first entry that matches a requested dependency. A missing, rootless
 * or malformed file is treated as having no packages rather than as an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnvDTE;
using PostSharp.Settings;
using PostSharp.VisualStudio.Utils;
using PostSharp.Sdk;
using System.Xml;
using System.Xml.Linq;

namespace PostSharp.VisualStudio.Services.Packages.NuGet
{
	internal static class PackagesConfigHelpers
	{
		#region "PackageConfig"

		/// <summary>
		/// Returns processElement's result for the first matching element, or defaultValue when
		/// nothing matches.
		/// </summary>
		internal static TResult ProcessPackageElements<TResult>(this Project project, DependencySpec package, TResult defaultValue, Func<DependencySpec, TResult> processElement)
		{
			try
			{
				var packageElements = project.GetPackageElements(package);

				foreach (var packageElement in packageElements)
				{
					// If an element cannot be parsed, or the processElement call throws, the error
					// is traced and skipped, so the loop goes on to the next element.
					try
					{
						var spec = packageElement.ToDependencySpec();

						if (package.Matches(spec))
						{
							TraceUtility.TraceInformation("ProcessPackageElements: matches {0}", spec.ToString());
							return processElement(spec);
						}
						else
						{
							TraceUtility.TraceInformation("ProcessPackageElements: doesn't match {0}", spec.ToString());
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

		internal static string GetPackagesConfigPath(this Project project)
		{
			string directoryName;
			try
			{
				directoryName = Path.GetDirectoryName(project.FileName);
			}
			catch (ArgumentException ex)
			{
				// Path.GetDirectoryName rejects malformed paths with ArgumentException, which is
				// rethrown here as a UserException that names the project file.
				throw new UserException(string.Format("The project file name '{0}' is not of a legal form.", project.FileName), ex);
			}

			var packagesConfigFilePath = Path.Combine(directoryName, "packages.config");

			return packagesConfigFilePath;
		}

		internal static bool HasPackagesConfig(this Project project)
		{
			return File.Exists(project.GetPackagesConfigPath());
		}

		internal static IEnumerable<XElement> GetPackageElements(this Project project, DependencySpec package)
		{
			var packagesConfigPath = project.GetPackagesConfigPath();

			if (!File.Exists(packagesConfigPath))
			{
				return Enumerable.Empty<XElement>();
			}

			try
			{
				var document = XDocument.Load(packagesConfigPath);

				if (document.Root == null)
				{
					return Enumerable.Empty<XElement>();
				}

				var packageElements = document.Root.Elements("package");

				return packageElements;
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

			if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(version))
				throw new InvalidOperationException(string.Format("Package id or version is not specified by package element {0}", packageElement.ToString()));

			id = id.Trim();						
			version = version.Trim();

			// create minimum production build version (excluding pre-release labels)
			var separatorIndex = version.IndexOf('-');
			if (separatorIndex >= 0)
				version = version.Substring(0, separatorIndex);

			// System.Version needs two to four numeric parts, so a value such as '5' throws here,
			// and ProcessPackageElements then skips that element.
			var ver = new Version(version);

			return new DependencySpec(id, ver);
		}

		#endregion
	}
}
