/*
 * Loads, queries and edits an XML configuration file that belongs to a Visual Studio solution
 * (.pssln) or project (.psproj or postsharp.config). The static GetInstance overloads find the
 * file through the DTE automation model and save or close any open editor first, so the copy on
 * disk is current. When asked, they create an empty file and register it as a project item.
 * Instance methods read and change Property, License and Multicast elements through XPath queries
 * that bind the prefix "p" to ProjectNamespace. Edits stay in the in-memory XmlDocument until Save
 * writes it back, and Transform wraps the find, edit and save steps.
 */
using EnvDTE;
using EnvDTE80;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk;
using PostSharp.VisualStudio.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using PostSharp.VisualStudio.View.LearningHub;

namespace PostSharp.VisualStudio.Services.Serialization
{
    /// <summary>
    /// Marked ThreadAffine: an instance, along with the DTE item and XmlDocument it holds, is meant
    /// to be used from one thread.
    /// </summary>
    [ThreadAffine]
    internal class ProjectDocument
    {
        /// <summary>
        /// Name of the solution folder that receives a newly created .pssln file.
        /// </summary>
        private const string psSolutionFolderName = "Solution Items";

        /// <summary>
        /// Order in which the known top-level elements are kept inside Project. AddProjectElement
        /// places a new element after the last existing element of the same kind or of an earlier
        /// kind in this list.
        /// </summary>
        private static readonly string[] projectElementOrder = new string[] { "SearchPath", "Using", "TaskType", "SectionType", "Property", "Service" };

        /// <summary>
        /// DTE item for the file; it is null when the instance comes from GetInstance(string), and
        /// both Transform(Project) and Remove use it.
        /// </summary>
        [Reference] private readonly EnvDTE.ProjectItem projectItem;

        private readonly string fileName;

        /// <summary>
        /// The whole file held in memory; every query and edit works on this copy.
        /// </summary>
        [Reference] private readonly XmlDocument xmlDocument;

        /// <summary>
        /// Prefixes that GetPrefix prefers for these namespaces; any other namespace gets "u" as
        /// its preferred prefix.
        /// </summary>
        [Child] private AdvisableDictionary<string, string> preferredPrefixes = new AdvisableDictionary<string, string>
        {
            {DiagnosticPatternsNamespace, "d"},
            {ProjectNamespace, "p"},
            {ThreadingPatternsNamespace, "t"}
        };

        public const string ProjectNamespace = "http://schemas.postsharp.org/1.0/configuration";

        public const string DiagnosticPatternsNamespace = "clr-namespace:PostSharp.Patterns.Diagnostics;assembly:PostSharp.Patterns.Diagnostics";
        public const string ThreadingPatternsNamespace = "clr-namespace:PostSharp.Patterns.Threading;assembly:PostSharp.Patterns.Threading";

        /// <summary>
        /// Loads the file at construction. Malformed XML becomes a UserException carrying the path
        /// and the parser message, while I/O errors such as a missing file propagate unchanged.
        /// </summary>
        protected ProjectDocument([Required] string fileName, EnvDTE.ProjectItem projectItem)
        {
            this.fileName = fileName;
            this.xmlDocument = new XmlDocument();

            try
            {
                this.xmlDocument.Load(fileName);
            }
            catch (XmlException e)
            {
                throw new UserException(string.Format("Exception when loading the project file \"{0}\": {1}", fileName, e.Message), e);
            }

            this.projectItem = projectItem;
        }

        /// <summary>
        /// Returns only a bare file name, with no directory. For example, a solution at
        /// C:\src\App.sln gives "App.pssln".
        /// </summary>
        public static string GetConfigurationFileName([NotNull] Solution solution)
        {
            return Path.GetFileNameWithoutExtension(solution.FullName) + ".pssln";
        }

        /// <summary>
        /// Looks for the .pssln item anywhere in the solution and returns it if its file exists on
        /// disk. Otherwise it returns null, unless create is set; in that case the file is placed
        /// next to the .sln and added to the "Solution Items" folder, which is created if missing.
        /// </summary>
        public static ProjectDocument GetInstance(Solution solution, bool create = false, bool autoSave = true)
        {
            // Try to find a project known in the solution.
            var configurationFileName = GetConfigurationFileName(solution);

            // FindProjectItem matches on the bare file name, so an item with this name in any
            // folder is found.
            var projectItem = ((Solution2)solution).FindProjectItem(configurationFileName);

            if (projectItem != null)
            {
                var projectDocument = GetInstanceFromProjectItem(projectItem, autoSave);

                if (projectDocument != null)
                {
                    return projectDocument;
                }
            }

            // The project file does not exist. Return null if we are not asked to create it.
            if (!create)
            {
                return null;
            }

            // Get the solution folder, and create it if needed.
            var solutionFolder = GetSolutionFolder(solution, psSolutionFolderName, true);

            // For C:\src\App.sln this targets C:\src\App.pssln. An existing file at that path is
            // kept rather than overwritten.
            return
                CreateProjectDocument(solutionFolder,
                    Path.Combine(Path.GetDirectoryName(solution.FullName), configurationFileName), ".pssln");
        }

        /// <summary>
        /// Opens a file by path with no project item, outside the solution model.
        /// </summary>
        public static ProjectDocument GetInstance(string path)
        {
            return new ProjectDocument(path, null);
        }

        /// <summary>
        /// Writes a minimal document whose root Project element is in ProjectNamespace, so the
        /// "/p:Project" queries match it. File.CreateText replaces any existing content, and the
        /// Write overload fills {0} with the namespace.
        /// </summary>
        private static void CreateEmptyProjectFile(string fullFileName)
        {
            using (var textWriter = File.CreateText(fullFileName))
            {
                textWriter.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                                 "<Project xmlns=\"{0}\">\r\n" +
                                 "</Project>", ProjectNamespace);
            }
        }

        /// <summary>
        /// Makes the disk copy current before loading. An item open in an editor document is closed
        /// after its changes are saved, while an open item without a document is saved only when
        /// autoSave is set and it has unsaved changes. Returns null when the item's file does not
        /// exist.
        /// </summary>
        private static ProjectDocument GetInstanceFromProjectItem(EnvDTE.ProjectItem projectItem, bool autoSave = true)
        {
            if (projectItem.get_IsOpen(Constants.vsViewKindAny))
            {
                var document = projectItem.Document;

                if (document != null)
                {
                    // Close the project file, saving it first.
                    document.Close(vsSaveChanges.vsSaveChangesYes);
                }
                else if (autoSave && !projectItem.IsSaved())
                {
                    // Save the project file because the user may have changed it.
                    projectItem.Save("");
                }
            }

            // DTE FileNames is indexed from 1, so this is the item's first file path.
            if (File.Exists(projectItem.get_FileNames(1)))
            {
                return new ProjectDocument(projectItem.get_FileNames(1), projectItem);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Tries "&lt;project name&gt;.psproj", then "postsharp.config", and then, if create is
        /// set, a new .psproj. For example, project App.csproj looks for App.psproj. Only top-level
        /// project items are searched, names are compared case-insensitively, and SingleOrDefault
        /// throws if two items match.
        /// </summary>
        public static ProjectDocument GetInstance(Project project, bool create = false)
        {
            var projectName = project.GetNameSafe();

            // Without a name, no configuration file name can be derived.
            if (projectName == null)
            {
                return null;
            }

            var psprojName = Path.GetFileNameWithoutExtension(projectName) + ".psproj";

            var projectItem = project.ProjectItems.Cast<EnvDTE.ProjectItem>()
                .SingleOrDefault(item => item.GetNameSafe()?.Equals(psprojName, StringComparison.OrdinalIgnoreCase) ?? false);

            if (projectItem != null)
            {
                // A .psproj item whose file is gone falls through to the postsharp.config search.
                var projectDocument = GetInstanceFromProjectItem(projectItem);

                if (projectDocument != null)
                {
                    return projectDocument;
                }
            }

            projectItem = project.ProjectItems.Cast<EnvDTE.ProjectItem>()
                .SingleOrDefault(item => item.GetNameSafe()?.Equals("postsharp.config", StringComparison.OrdinalIgnoreCase) ?? false);

            if (projectItem != null)
            {
                // With create set, a postsharp.config item whose file is missing gets an empty
                // file, so the load below succeeds. Without create, GetInstanceFromProjectItem
                // returns null for it.
                if (create && !File.Exists(projectItem.get_FileNames(1)))
                {
                    CreateEmptyProjectFile(projectItem.get_FileNames(1));
                }

                return GetInstanceFromProjectItem(projectItem);
            }

            if (!create)
            {
                return null;
            }

            // C:\src\App\App.csproj leads to C:\src\App\App.psproj.
            return CreateProjectDocument(project, project.FullName, ".psproj");
        }

        /// <summary>
        /// Swaps the extension of projectFullName to get the path, and writes an empty file only
        /// when none exists, so existing content is kept. It then registers the file with
        /// AddFromFile. In the solution case, project is the solution folder.
        /// </summary>
        private static ProjectDocument CreateProjectDocument(Project project, string projectFullName,
            string fileExtension)
        {
            var configurationFileName =
                Path.Combine(Path.GetDirectoryName(projectFullName),
                    Path.GetFileNameWithoutExtension(projectFullName) +
                    fileExtension);

            if (!File.Exists(configurationFileName))
            {
                CreateEmptyProjectFile(configurationFileName);
            }

            var projectItem = project.ProjectItems.AddFromFile(configurationFileName);
            return new ProjectDocument(configurationFileName, projectItem);
        }

        private static Project GetSolutionFolder(Solution solution, string solutionFolderName, bool create)
        {
            // Only top-level solution entries are checked, and the match is case-insensitive.
            Project folder =
                ((Solution2)solution)
                    .Projects
                    .OfType<Project>()
                    .FirstOrDefault(p => p.Name.Equals(solutionFolderName, StringComparison.OrdinalIgnoreCase));

            if (folder == null && create)
            {
                folder = ((Solution2)solution).AddSolutionFolder(psSolutionFolderName);
            }

            return folder;
        }

        public string FileName
        {
            get
            {
                return this.fileName;
            }
        }

        /// <summary>
        /// Every XPath query here needs this binding, because the file declares ProjectNamespace as
        /// its default namespace. An unprefixed "/Project" would match nothing.
        /// </summary>
        private XmlNamespaceManager CreateNamespaceManager()
        {
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(this.xmlDocument.NameTable);
            namespaceManager.AddNamespace("p", ProjectNamespace);
            return namespaceManager;
        }

        /// <summary>
        /// Searches all descendants of the root, not only its direct children, by local name and
        /// namespace. Returns an empty sequence when no document element is loaded.
        /// </summary>
        public IEnumerable<XmlElement> GetProjectElements(string name, string ns)
        {
            if (this.xmlDocument?.DocumentElement == null)
            {
                return Enumerable.Empty<XmlElement>();
            }

            var elements = this.xmlDocument.DocumentElement.GetElementsByTagName(name, ns).OfType<XmlElement>();

            return elements.Where(x => x.NamespaceURI == ns);
        }

        /// <summary>
        /// The preferred prefix comes from preferredPrefixes, or "u" otherwise, and is handed to
        /// the root element's GetPrefix helper, which yields the prefix actually used.
        /// </summary>
        public string GetPrefix(string ns)
        {
            string preferredPrefix;

            if (!this.preferredPrefixes.TryGetValue(ns, out preferredPrefix))
            {
                preferredPrefix = "u";
            }

            return this.xmlDocument.DocumentElement.GetPrefix(ns, preferredPrefix);
        }

        /// <summary>
        /// Collects the Value attribute of each License directly under Project and splits it on
        /// ';'. Value "A;B" yields "A" and "B". Blank values are skipped, but empty segments such
        /// as the one in "A;;B" are kept.
        /// </summary>
        public List<string> GetLicenses()
        {
            var licenses = new List<string>();

            foreach (XmlElement node in this.xmlDocument.SelectNodes("/p:Project/p:License", this.CreateNamespaceManager()))
            {
                var licenseString = node.GetAttribute("Value");

                if (!string.IsNullOrWhiteSpace(licenseString))
                {
                    var split = licenseString.Split(';');
                    licenses.AddRange(split);
                }
            }

            return licenses;
        }

        public string GetPropertyValue(string propertyName)
        {
            XmlNamespaceManager nsm = new XmlNamespaceManager(this.xmlDocument.NameTable);
            nsm.AddNamespace("p", ProjectNamespace);
            // XPath 1.0 has no lower-case function, so translate folds A–Z in @Name and compares
            // the result with the lowercased, escaped name. With this, "MyProp" matches
            // Name="myprop"; only A–Z are folded on the file side.
            XmlNodeList propertyNodes = this.xmlDocument.SelectNodes("/p:Project/p:Property[translate(@Name, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')=" + XPathHelper.EscapeLiteral(propertyName.ToLowerInvariant()) + "]", nsm);
            if (propertyNodes != null && propertyNodes.Count >= 1)
            {
                // The first match wins. A missing Value attribute yields an empty string rather
                // than null.
                return ((XmlElement)propertyNodes[0]).GetAttribute("Value");
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A missing or empty value returns defaultValue. Enums are parsed ignoring case, so
        /// "warning" matches a member named Warning, and other types go through Convert.ChangeType.
        /// Any parse failure falls back to defaultValue rather than throwing; for example, with
        /// T=int, "12x" raises FormatException and the default is returned.
        /// </summary>
        public T GetPropertyValue<T>(string propertyName, T defaultValue)
            where T : IConvertible
        {
            var stringValue = this.GetPropertyValue(propertyName);
            if (string.IsNullOrEmpty(stringValue))
            {
                return defaultValue;
            }

            T value;
            if (typeof(T).IsEnum)
            {
                try
                {
                    value = (T)Enum.Parse(typeof(T), stringValue, true);
                }
                catch (ArgumentException)
                {
                    value = defaultValue;
                }
                catch (OverflowException)
                {
                    value = defaultValue;
                }
            }
            else
            {
                try
                {
                    value = (T)Convert.ChangeType(stringValue, typeof(T));
                }
                catch (InvalidCastException)
                {
                    value = defaultValue;
                }
                catch (FormatException)
                {
                    value = defaultValue;
                }
                catch (OverflowException)
                {
                    value = defaultValue;
                }
            }

            return value;
        }

        /// <summary>
        /// Unlike GetPropertyValue, this matches the name case-sensitively, so "MyProp" and
        /// "myprop" are separate nodes here. With overwrite false, an existing node is left
        /// untouched. Extra nodes with the same name after the first are removed. Passing deferred
        /// false never removes an existing Deferred attribute.
        /// </summary>
        public void SetProperty(string propertyName, string propertyValue, bool overwrite = true, bool deferred = false)
        {
            // get the property node if it already exists
            XmlNamespaceManager nsm = new XmlNamespaceManager(this.xmlDocument.NameTable);
            nsm.AddNamespace("p", ProjectNamespace);
            XmlElement propertyNode;
            {
                XmlNodeList matchingNodes = this.xmlDocument.SelectNodes("/p:Project/p:Property[@Name=" + XPathHelper.EscapeLiteral(propertyName) + "]", nsm);
                if (matchingNodes != null && matchingNodes.Count >= 1)
                {
                    // the node already exists, since overwrite is off, we will exit out of this method
                    if (!overwrite)
                    {
                        return;
                    }
                    else
                    {
                        propertyNode = (XmlElement)matchingNodes[0];
                    }

                    // delete duplicate nodes if we happen to have more than one property node with this name
                    if (matchingNodes.Count > 1)
                    {
                        for (int i = 1; i < matchingNodes.Count; i++)
                        {
                            matchingNodes[i].ParentNode.RemoveChild(matchingNodes[i]);
                        }
                    }
                }
                else
                {
                    // New Property elements go after the last Property, Service-free position
                    // logic aside, as chosen by AddProjectElement, keeping projectElementOrder.
                    propertyNode = this.AddProjectElement("Property");
                    propertyNode.SetAttribute("Name", propertyName);
                }
            }


            propertyNode.SetAttribute("Value", propertyValue);
            if (deferred)
            {
                propertyNode.SetAttribute("Deferred", "true");
            }
        }


        /// <summary>
        /// Walks projectElementOrder from name's position back to the start and inserts after the
        /// last element of the first kind found. For example, a Service added when only Property
        /// elements exist goes after the last Property. If none of those kinds exist, it goes
        /// before the first child node of any kind, and names not in the list are appended at the
        /// end.
        /// </summary>
        private XmlElement AddProjectElement(string name)
        {
            XmlNamespaceManager nsm = this.CreateNamespaceManager();
            XmlElement element = this.xmlDocument.CreateElement(name, ProjectNamespace);

            XmlElement projectNode = this.GetProjectNode();

            int elementIndex = Array.IndexOf(projectElementOrder, name);
            if (elementIndex >= 0)
            {
                for (int i = elementIndex; i >= 0; i--)
                {
                    XmlNodeList nodes = projectNode.SelectNodes("p:" + projectElementOrder[i], nsm);
                    if (nodes != null && nodes.Count > 0)
                    {
                        projectNode.InsertAfter(element, nodes[nodes.Count - 1]);
                        return element;
                    }
                }

                // node() also matches comments and text, so the element lands ahead of a leading
                // comment.
                XmlNodeList childNodes = projectNode.SelectNodes("node()");
                if (childNodes != null && childNodes.Count > 0)
                {
                    projectNode.InsertBefore(element, childNodes[0]);
                    return element;
                }
            }

            projectNode.AppendChild(element);

            return element;
        }

        /// <summary>
        /// Throws UserException when the root is not Project in ProjectNamespace, for example a
        /// file without the xmlns declaration.
        /// </summary>
        private XmlElement GetProjectNode()
        {
            XmlElement projectNode = (XmlElement)this.xmlDocument.SelectSingleNode("/p:Project", this.CreateNamespaceManager());
            if (projectNode == null)
            {
                throw new UserException(string.Format("File \"{0}\" does not contain a valid Project element.", this.fileName));
            }

            return projectNode;
        }

        /// <summary>
        /// Strips a trailing "Attribute", so "LoggingAttribute" becomes "Logging". Uses the first
        /// Multicast under Project, appending one if absent. With a condition, it reuses the When
        /// child with an equal Condition or appends a new one. Property values become attributes as
        /// given.
        /// </summary>
        public void AddMulticastAspect(string name, string ns, string assembly, IDictionary<string, string> properties, string condition = null)
        {
            if (name.EndsWith("Attribute"))
            {
                name = name.Substring(0, name.Length - "Attribute".Length);
            }

            XmlNamespaceManager nsm = new XmlNamespaceManager(this.xmlDocument.NameTable);
            nsm.AddNamespace("p", ProjectNamespace);

            XmlElement newParentMulticastNode = (XmlElement)this.xmlDocument.SelectSingleNode("/p:Project/p:Multicast", nsm);
            if (newParentMulticastNode == null)
            {
                newParentMulticastNode = this.xmlDocument.CreateElement("Multicast", ProjectNamespace);
                this.GetProjectNode().AppendChild(newParentMulticastNode);
            }

            // find or create the "When" node so that we have a nice parent for the new multicast
            XmlElement newParentMulticastParent;
            if (condition != null)
            {
                string escapedCondition = XPathHelper.EscapeLiteral(condition);
                newParentMulticastParent = (XmlElement)newParentMulticastNode.SelectSingleNode(string.Format("p:When[@Condition={0}]", escapedCondition), nsm);
                if (newParentMulticastParent == null)
                {
                    newParentMulticastParent = this.xmlDocument.CreateElement("When", ProjectNamespace);
                    newParentMulticastParent.SetAttribute("Condition", condition);
                    newParentMulticastNode.AppendChild(newParentMulticastParent);
                }
            }
            else
            {
                // if condition is null, the newParentMulticastNode is the actual parent for the new multicast
                newParentMulticastParent = newParentMulticastNode;
            }

            // Same shape as DiagnosticPatternsNamespace: ns "A.B" and assembly "A.B" give
            // "clr-namespace:A.B;assembly:A.B".
            string xmlNamespace = $"clr-namespace:{ns};assembly:{assembly}";

            XmlElement newMulticastNode = this.xmlDocument.CreateElement(this.GetPrefix(xmlNamespace), name, xmlNamespace);
            foreach (var property in properties)
            {
                newMulticastNode.SetAttribute(property.Key, property.Value);
            }

            newParentMulticastParent.AppendChild(newMulticastNode);
        }

        public void UpdateMulticastAspect(XmlCustomAttributeModel oldMulticastAspect, IDictionary<string, string> newProperties)
        {
            XmlNamespaceManager nsm = new XmlNamespaceManager(this.xmlDocument.NameTable);
            nsm.AddNamespace("p", ProjectNamespace);
            nsm.AddNamespace("n", oldMulticastAspect.AttributeNamespace);

            string propsString = "[" + string.Join(" and ", oldMulticastAspect.AttributeProperties.Select(
                kv => string.Format("@{0}={1}", kv.Key, XPathHelper.EscapeLiteral(Convert.ToString(kv.Value))))) + "]";

            XmlNodeList multicastNodes = this.xmlDocument.SelectNodes(
                string.Format("/p:Project/p:Multicast/n:{0}{1}",
                oldMulticastAspect.AttributeName, propsString.Length > 2 ? propsString : string.Empty), nsm);

            if (multicastNodes == null)
                return;

            foreach (XmlElement multicastNode in multicastNodes.Cast<XmlElement>())
            {
                foreach (var property in newProperties)
                {
                    multicastNode.SetAttribute(property.Key, property.Value);
                }
            }
        }

        /// <summary>
        /// Returns null, not an empty array, when there is no Multicast element. Each child node of
        /// the first Multicast is wrapped, including When elements and comments.
        /// </summary>
        public XmlCustomAttributeModel[] GetMulticastAspects()
        {
            XmlNamespaceManager nsm = new XmlNamespaceManager(this.xmlDocument.NameTable);
            nsm.AddNamespace("p", ProjectNamespace);
            XmlNode multicastNode = this.xmlDocument.SelectSingleNode("/p:Project/p:Multicast", nsm);
            if (multicastNode != null)
            {
                return multicastNode.ChildNodes.Cast<XmlNode>().Select(n => new XmlCustomAttributeModel(n)).ToArray();
            }

            return null;
        }
        

        /// <summary>
        /// Writes the whole in-memory document over the file; nothing reaches disk before this
        /// call.
        /// </summary>
        public void Save()
        {
            this.xmlDocument.Save(this.fileName);
        }

        /// <summary>
        /// Gets or creates the project's file and saves it once before the action runs. Only when
        /// the action returns true are the edits saved and the file opened in the primary view.
        /// </summary>
        public static void Transform(Project project, Func<ProjectDocument, bool> action)
        {
            var projectDocument = GetInstance(project, true);
            projectDocument.Save();

            if (action(projectDocument))
            {
                projectDocument.Save();
                projectDocument.projectItem.Open(Constants.vsViewKindPrimary);
            }
        }

        /// <summary>
        /// Gets or creates the solution's .pssln and saves it only when the action reports a
        /// change. No editor is opened.
        /// </summary>
        public static void Transform(Solution solution, Func<ProjectDocument, bool> action)
        {
            var projectDocument = GetInstance(solution, true, true);

            if (action(projectDocument))
            {
                projectDocument.Save();
            }
        }

        /// <summary>
        /// Detaches the item from its project and then deletes the file, so this needs an instance
        /// that has a project item.
        /// </summary>
        public void Remove()
        {
            this.projectItem.Remove();
            File.Delete(this.fileName);
        }
    }
}
