/*
 * Reads an application configuration file and turns each usable binding redirect into an MSBuild
 * item. The item spec is an assembly identity string, and its MaxVersion metadata holds the
 * redirect's newVersion. Elements are found by local name, compared case-insensitively, so their
 * namespace does not matter. A missing or empty input path yields an empty array, and a
 * dependentAssembly without the needed elements or attributes is skipped.
 */
namespace PostSharp.MSBuild
{
    using Microsoft.Build.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Xml.Linq;
    using System.Linq;
    using Microsoft.Build.Framework;

    /// <summary>
    /// Loads additional binding constraints from an application configuration file.
    /// </summary>
    public sealed class PostSharp30LoadBindingRedirects : BaseTask
    {
        /// <summary>
        /// Gets or sets the application configuration file where additional binding constraints can be found.
        /// </summary>
        public string InputAppConfigFile { get; set; }

        /// <summary>
        /// Gets the list of additional binding constraints.
        /// </summary>
        [Output]
        public ITaskItem[] BindingRedirects { get; set; }

        /// <inheritdoc />
        public override bool Execute()
        {
            // Returning an empty array rather than leaving the output null gives the calling
            // target an empty item list.
            if (string.IsNullOrEmpty(this.InputAppConfigFile))
            {
                this.BindingRedirects = new ITaskItem[0];
                return true;
            }

            this.BindingRedirects = this.ReadBindingRedirects().ToArray();

            return true;
        }

        private List<ITaskItem> ReadBindingRedirects()
        {
            List<ITaskItem> result = new List<ITaskItem>();


            XDocument document = XDocument.Load(this.InputAppConfigFile);
            // Only the first runtime element directly under the root is searched.
            var runtimeElement = document.Root.Nodes().OfType<XElement>().FirstOrDefault(e => StringEquals(e.Name.LocalName, "runtime"));

            if (runtimeElement == null)
                return result;

            foreach (XElement assemblyBindingElement in runtimeElement.Nodes().OfType<XElement>().Where(e => StringEquals(e.Name.LocalName, "assemblyBinding")))
            {
                foreach (var dependentAssemblyElement in assemblyBindingElement.Nodes().OfType<XElement>().Where(e => StringEquals(e.Name.LocalName, "dependentAssembly")))
                {
                    XElement assemblyIdentityElement = dependentAssemblyElement.Nodes().OfType<XElement>().FirstOrDefault(e => StringEquals(e.Name.LocalName, "assemblyIdentity"));

                    if (assemblyIdentityElement == null)
                        continue;

                    // When several bindingRedirect elements exist, only the first is used.
                    XElement bindingRedirectElement = dependentAssemblyElement.Nodes().OfType<XElement>().FirstOrDefault(e => StringEquals(e.Name.LocalName, "bindingRedirect"));

                    if (bindingRedirectElement == null)
                        continue;

                    string name = (string)assemblyIdentityElement.Attribute("name");
                    string publicKeyToken = (string)assemblyIdentityElement.Attribute("publicKeyToken");
                    // A missing culture attribute defaults to "neutral".
                    string culture = (string)assemblyIdentityElement.Attribute("culture") ?? "neutral";

                    if (name == null || publicKeyToken == null)
                        continue;

                    string newVersion = (string)bindingRedirectElement.Attribute("newVersion");

                    if (newVersion == null)
                        continue;

                    TaskItem taskItem = new TaskItem(String.Format( "{0}, Culture={1}, PublicKeyToken={2}",name, culture, publicKeyToken));
                    taskItem.SetMetadata("MaxVersion", newVersion);

                    result.Add(taskItem);
                }
            }

            return result;
        }

        private static bool StringEquals(string a, string b)
        {
            return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
        }

    }
}
