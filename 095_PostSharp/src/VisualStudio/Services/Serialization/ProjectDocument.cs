/*
 * Loads, queries and edits a PostSharp XML configuration file (a .psproj, postsharp.config or
 * .pssln) that belongs to a Visual Studio project or solution. The static GetInstance overloads
 * find the file through EnvDTE project items, first closing or saving any copy open in the editor.
 * When asked to, they create an empty Project document and add it to the project or to a solution
 * folder. Instance methods read and change Property, License and Multicast elements in the
 * in-memory XmlDocument, and nothing reaches disk until Save. Transform ties these steps together:
 * get or create the file, let a callback edit it, then save it, and for projects reopen it.
 */
using System;
using System.Collections.Generic;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using EnvDTE;
using EnvDTE80;

using System.Linq;
using System.IO;
using PostSharp.Reflection;
using PostSharp.Patterns.Contracts;
using PostSharp.Sdk;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.VisualStudio.Services;
using System.Xml;
using PostSharp.VisualStudio.View.LearningHub;
using PostSharp.Constraints;
using PostSharp.Aspects;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Extensibility;
using System.Text;
using PostSharp.Sdk.Extensibility;
using Project = EnvDTE.Project;
using PostSharp.Settings;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.Serialization
{
    /// <summary>
    /// The PostSharp Threading Synchronized model makes instance methods run under the object's
    /// lock, so only one thread at a time works on the shared XmlDocument.
    /// </summary>
    [Synchronized]
    class ProjectDocument
    {
        /// <summary>
        /// Order in which AddProjectElement groups the top-level children of Project. For example,
        /// adding Property to a file that has Using and Service elements but no TaskType,
        /// SectionType or Property checks Property, then SectionType, then TaskType, then Using. It
        /// inserts after the last Using, which places it before Service.
        /// </summary>
        static readonly string[] projectElementOrder = new[]
        {
            "SearchPath",
            "Using",
            "TaskType",
            "SectionType",
            "Property",
            "Service"
        };

        // File layout.
        private const string psSolutionFolderName = "Solution Items";

        // Files
        [Reference]
        private readonly ProjectItem projectItem;

        /// <summary>
        /// Path the document was loaded from. Save overwrites this path and Remove deletes it.
        /// </summary>
        private readonly string fileName;

        /// <summary>
        /// Created and filled in the constructor. Every read and edit goes through this in-memory
        /// copy.
        /// </summary>
        [Reference]
        private readonly XmlDocument xmlDocument;

        /// <summary>
        /// Prefix that GetPrefix asks for, keyed by namespace URI. Any namespace not listed here
        /// gets "u".
        /// </summary>
        [Child]
        private AdvisableDictionary<string, string> preferredPrefixes = new AdvisableDictionary<string, string>()
            {
                {DiagnosticPatternsNamespace, "d"},
                {ProjectNamespace, "p"},
                {ThreadingPatternsNamespace, "t"}
            };


        // Namespaces.
        public const string ProjectNamespace = "http://schemas.postsharp.org/1.0/configuration";
        /// <summary>
        /// Uses the same clr-namespace:…;assembly:… form that AddMulticastAspect builds, so aspects
        /// from these assemblies get the "d" and "t" prefixes.
        /// </summary>
        public const string DiagnosticPatternsNamespace = "clr-namespace:PostSharp.Patterns.Diagnostics;assembly:PostSharp.Patterns.Diagnostics";
        public const string ThreadingPatternsNamespace = "clr-namespace:PostSharp.Patterns.Threading;assembly:PostSharp.Patterns.Threading";

        /// <summary>
        /// Loads the file at once. Malformed XML is rethrown as a UserException carrying the file
        /// name and the parser message. Other load failures, such as a missing file, pass through
        /// unchanged. projectItem is null when the file is opened by path alone.
        /// </summary>
        protected ProjectDocument([Required] string fileName, ProjectItem projectItem)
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
        /// Returns a bare file name with no directory. For example, a solution file MyApp.sln gives
        /// "MyApp.pssln".
        /// </summary>
        public static string GetConfigurationFileName([NotNull] EnvDTE.Solution solution)
        {
            return Path.GetFileNameWithoutExtension(solution.FullName) + ".pssln";
        }
        /// <summary>
        /// Loads the solution's .pssln if an item with that name is found in the solution and the
        /// file exists on disk. Otherwise it returns null, or, when create is true, writes the file
        /// next to the .sln and adds it to a solution folder.
        /// </summary>
        public static ProjectDocument GetInstance(EnvDTE.Solution solution, bool create = false)
        {
            string conventionalLocation = GetConfigurationFileName(solution);

            ProjectItem projectItem = solution.FindProjectItem(conventionalLocation);

            if (projectItem != null)
            {
                ProjectDocument document = GetInstanceFromProjectItem(projectItem);
                // Null here means the item is listed but its file is missing, so control falls
                // through to the create path.
                if(document != null)
                    return document;
            }

            if (!create)
                return null;
            // The path passed in is the .pssln path itself. CreateProjectDocument strips the
            // extension and appends ".pssln" again, so the file lands exactly there, and an
            // existing file is reused.
            return CreateProjectDocument(GetSolutionFolder(solution, psSolutionFolderName, true), 
                Path.Combine(Path.GetDirectoryName(solution.FullName), conventionalLocation), ".pssln");

        }
        
        /// <summary>
        /// Opens a file outside any project. No project item is attached.
        /// </summary>
        public static ProjectDocument GetInstance(string path)
        {
            return new ProjectDocument(path, null);
        }
        /// <summary>
        /// Writes a root Project element in ProjectNamespace with no children. Write fills {0} with
        /// the namespace. File.CreateText replaces any existing file at the path.
        /// </summary>
        private static void CreateEmptyProjectFile(string fullFileName)
        {
            using (StreamWriter writer = File.CreateText(fullFileName))
            {
                writer.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                             "<Project xmlns=\"{0}\">\r\n" +
                             "</Project>",
                    ProjectNamespace);
            }
        }

        /// <summary>
        /// Flushes any copy open in the editor before reading, so the XML that is loaded matches
        /// what the editor had. An open Document is closed with its changes saved; otherwise an
        /// unsaved item is saved in place. Returns null when the item's file is not on disk.
        /// </summary>
        private static ProjectDocument GetInstanceFromProjectItem(ProjectItem projectItem)
        {
            // We close the document while modifying it because modifications otherwise created funny 
            // messages in the editor.
            if(projectItem.IsOpen["{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}"])
            {
                if (projectItem.Document != null)
                {

                    projectItem.Document.Close(vsSaveChanges.vsSaveChangesYes);
                }
                else if (!projectItem.Saved)
                {
                    // The document is already open.
                    projectItem.Save();
                }
            }
            // EnvDTE's FileNames is indexed from 1, so [1] is the item's first file.
            if (File.Exists(projectItem.FileNames[1]))
            {
                // Don't open the PSPROJ if we are not supposed to create it.
                return new ProjectDocument(projectItem.FileNames[1], projectItem);
            }
            return null;
        }
        
        
        /// <summary>
        /// Searches the project's top-level items in this order: "&lt;project&gt;.psproj", then
        /// "postsharp.config", then, only when create is true, creates "&lt;project&gt;.psproj"
        /// beside the project file. Names are compared ignoring case. SingleOrDefault throws if two
        /// items match.
        /// </summary>
        public static ProjectDocument GetInstance(Project project, bool create = false)
        {
            // GetFileNameWithoutExtension cuts at the last dot, so a project named "App.Core"
            // looks for "App.psproj".
            string psprojName = Path.GetFileNameWithoutExtension(project.Name) + ".psproj";

            // Look for a ProjectItem named exactly as expected.
            ProjectItem item = project.ProjectItems.Cast<ProjectItem>()
                .SingleOrDefault(i => i.Name.Equals(psprojName, StringComparison.OrdinalIgnoreCase));
            if (item != null)
            {
                ProjectDocument document = GetInstanceFromProjectItem(item);
                if (document != null)
                    return document;
            }

            // Look for a file named postsharp.config
            item = project.ProjectItems.Cast<ProjectItem>()
            .SingleOrDefault(i => i.Name.Equals("postsharp.config", StringComparison.OrdinalIgnoreCase));
            if (item != null)
            {
                // If postsharp.config is listed but missing on disk, an empty file is written so
                // it can be loaded.
                if (create && !File.Exists(item.FileNames[1]))
                    CreateEmptyProjectFile(item.FileNames[1]);
                // Returns directly, so when create is false and the file is missing, the result is
                // null and no .psproj is created.
                return GetInstanceFromProjectItem(item);
            }

            if (!create)
                return null;

            return CreateProjectDocument(project, project.FullName, ".psproj");
        }

        /// <summary>
        /// Builds the new path from the given path's directory and file-name stem. For example, a
        /// projectFullName ending in App.csproj with ".psproj" gives App.psproj in the same folder.
        /// An existing file is kept, not overwritten, and is then added to the project's items.
        /// </summary>
        private static ProjectDocument CreateProjectDocument(Project project, string projectFullName, string fileExtension)
        {
            // Does not exist. Create the file.
            string fullPath = Path.Combine(Path.GetDirectoryName(projectFullName),
                Path.GetFileNameWithoutExtension(projectFullName) + fileExtension);
            if (!File.Exists(fullPath))
                CreateEmptyProjectFile(fullPath);


            ProjectItem projectItem = project.ProjectItems.AddFromFile(fullPath);
            // Do not configure the item. Do not make it a preprocessor. It would interfere
            // with the build process and remove our configuration settings.

            return new ProjectDocument(fullPath, projectItem);
        }
        /// <summary>
        /// Finds the first top-level solution entry whose name matches, ignoring case. When none
        /// exists and create is true, it casts to Solution2 to add a solution folder.
        /// </summary>
        private static Project GetSolutionFolder(Solution solution, string solutionFolderName, bool create)
        {
            Project solutionFolder = solution.Projects.OfType<Project>().FirstOrDefault(p => p.Name.Equals(solutionFolderName, StringComparison.OrdinalIgnoreCase));
            if (solutionFolder == null && create)
                solutionFolder = ((Solution2)solution).AddSolutionFolder(psSolutionFolderName);
            return solutionFolder;
        }


        public string FileName
        {
            get { return this.fileName; }
        }



        /// <summary>
        /// XPath has no default namespace, so "p" is bound to ProjectNamespace. This lets
        /// "/p:Project" match the unprefixed root that CreateEmptyProjectFile writes.
        /// </summary>
        private XmlNamespaceManager CreateNamespaceManager()
        {
            XmlNamespaceManager manager = new XmlNamespaceManager(this.xmlDocument.NameTable);
            manager.AddNamespace("p", ProjectNamespace);
            return manager;
        }

        /// <summary>
        /// Searches every descendant of the root, not just its direct children, for elements with
        /// this local name and namespace. Returns an empty sequence when the document has no root.
        /// </summary>
        public IEnumerable<XmlElement> GetProjectElements(string name, string ns)
        {
            if (this.xmlDocument?.DocumentElement == null)
                return Enumerable.Empty<XmlElement>();
            return this.xmlDocument.DocumentElement.GetElementsByTagName(name, ns).OfType<XmlElement>().Where(x => x.NamespaceURI == ns);
        }
        public string GetPrefix(string ns)
        {
            // Looks up the preferred prefix for the namespace, falling back to "u", and passes it
            // with the namespace to the root element's GetPrefix.
            string preferredPrefix;
            if (!this.preferredPrefixes.TryGetValue(ns, out preferredPrefix))
                preferredPrefix = "u";
            return this.xmlDocument.DocumentElement.GetPrefix(ns, preferredPrefix);
        }

        /// <summary>
        /// Splits each License element's Value on ';'. For example, "A;B" adds "A" and "B". Blank
        /// values are skipped, but Split keeps empty pieces, so "A;;B" also adds an empty string.
        /// </summary>
        public List<string> GetLicenses()
        {
            List<string> licenses = new List<string>();
            foreach (XmlElement license in this.xmlDocument.SelectNodes("/p:Project/p:License", CreateNamespaceManager()))
            {
                string productList = license.GetAttribute("Value");
                if (!string.IsNullOrWhiteSpace(productList))
                {
                    string[] products = productList.Split(';');
                    licenses.AddRange(products);
                }
            }

            return licenses;
        }
        public string GetPropertyValue(string propertyName)
        {

            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(this.xmlDocument.NameTable);
            namespaceManager.AddNamespace("p", ProjectNamespace);
            // XPath 1.0 has no lower-case function. translate therefore folds A–Z in the Name
            // attribute, and the argument is lowered before escaping, so "MyProp" matches
            // Name="myprop". Only ASCII letters in the attribute are folded.
            XmlNodeList nodeList = this.xmlDocument.SelectNodes(string.Format("/p:Project/p:Property[translate(@Name, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')={0}]",
                                                            XPathHelper.EscapeLiteral(propertyName.ToLowerInvariant())), namespaceManager);
            // The first match wins. A matching element with no Value attribute yields an empty
            // string; no match yields null.
            if (nodeList != null && nodeList.Count >= 1)
                return ((XmlElement)nodeList[0]).GetAttribute("Value");
            return null;
        }

        /// <summary>
        /// Returns defaultValue when the property is missing or empty, or when its text cannot be
        /// converted to T.
        /// </summary>
        public T GetPropertyValue<T>(string propertyName, T defaultValue)
            where T : IConvertible
        {
            string value = this.GetPropertyValue(propertyName);
            if (string.IsNullOrEmpty(value))
                return defaultValue;
            if (typeof(T).IsEnum)
            {
                try
                {
                    // Enum.Parse ignores case here and also accepts numeric text and
                    // comma-separated flag names.
                    return (T)Enum.Parse(typeof(T), value, true);
                }
                catch (ArgumentException)
                {
                    return defaultValue;
                }
                catch (OverflowException)
                {
                    return defaultValue;
                }
            }
            else
            {
                try
                {
                    // For example, "abc" as int raises FormatException and "5000000000" as int
                    // raises OverflowException. Both return defaultValue.
                    return (T)Convert.ChangeType(value, typeof(T));
                }
                catch (InvalidCastException)
                {

                    return defaultValue;
                }
                catch (FormatException)
                {
                    return defaultValue;
                }
                catch (OverflowException)
                {
                    return defaultValue;
                }
            }
        }
        /// <summary>
        /// Name matching here is exact and case-sensitive, unlike GetPropertyValue. When a match
        /// exists and overwrite is false, nothing changes.
        /// </summary>
        public void SetProperty(string propertyName, string propertyValue, bool overwrite = true, bool deferred = false)
        {
            // Select the node.
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(this.xmlDocument.NameTable);
            namespaceManager.AddNamespace("p", ProjectNamespace);
            XmlNodeList nodeList = this.xmlDocument.SelectNodes(string.Format("/p:Project/p:Property[@Name={0}]",
                                                            XPathHelper.EscapeLiteral(propertyName)), namespaceManager);
            XmlElement propertyNode;
            if (nodeList != null && nodeList.Count >= 1)
            {
                if (!overwrite)
                    return;

                // Property already exists in the file: reuse it.
                propertyNode = (XmlElement)nodeList[0];
                // Later matches are deleted so the file keeps a single Property element per name,
                // and the first one is updated.
                if (nodeList.Count > 1)
                {
                    // Remove other nodes.
                    for (int i = 1; i < nodeList.Count; i++)
                    {
                        nodeList[i].ParentNode.RemoveChild(nodeList[i]);
                    }
                }
            }
            else
            {
                // Create the node.
                propertyNode = this.AddProjectElement("Property");
                propertyNode.SetAttribute("Name", propertyName);
            }

            propertyNode.SetAttribute("Value", propertyValue);
            // Deferred is only ever set to "true". A false argument leaves any existing Deferred
            // attribute in place.
            if (deferred)
                propertyNode.SetAttribute("Deferred", "true");
        }


        /// <summary>
        /// Places a new Project child according to projectElementOrder. Names not in that list are
        /// appended at the end.
        /// </summary>
        private XmlElement AddProjectElement(string name)
        {
            XmlNamespaceManager namespaceManager = this.CreateNamespaceManager();
            XmlElement element = this.xmlDocument.CreateElement(name, ProjectNamespace);

            XmlElement projectElement = this.GetProjectNode();
            int elementPosition = Array.IndexOf(projectElementOrder, name);
            if (elementPosition >= 0)
            {
                for (int position = elementPosition; position >= 0; position--)
                {
                    XmlNodeList candidateParents = projectElement.SelectNodes("p:" + projectElementOrder[position], namespaceManager);
                    if (candidateParents != null && candidateParents.Count > 0)
                    {
                        projectElement.InsertAfter(element, candidateParents[candidateParents.Count - 1]);
                        return element;
                    }
                }

                // None of this kind or any earlier kind exists yet. The element goes before the
                // first child node of any type, comments included, which keeps it ahead of the
                // kinds listed after it.
                XmlNodeList nodeList = projectElement.SelectNodes("node()");
                if (nodeList != null && nodeList.Count > 0)
                {
                    projectElement.InsertBefore(element, nodeList[0]);
                    return element;
                }
            }

            // The node is appended.
            projectElement.AppendChild(element);
            return element;
        }

        /// <summary>
        /// Throws a UserException naming the file when the root is not a Project element in
        /// ProjectNamespace.
        /// </summary>
        private XmlElement GetProjectNode()
        {
            XmlElement projectElement = (XmlElement)this.xmlDocument.SelectSingleNode("/p:Project", this.CreateNamespaceManager());
            if (projectElement == null)
                throw new UserException(string.Format("File \"{0}\" does not contain a valid Project element.", this.fileName));
            return projectElement;
        }


        /// <summary>
        /// Strips an "Attribute" suffix, so "LogAttribute" becomes "Log". Adds a Multicast element
        /// at the end of Project if there is none. A new aspect element is always appended, even if
        /// an identical one already exists.
        /// </summary>
        public void AddMulticastAspect(string name, string ns, string assembly, IDictionary<string, string> properties, string condition = null)
        {
            if (name.EndsWith("Attribute"))
                name = name.Substring(0, name.Length - "Attribute".Length);

            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(this.xmlDocument.NameTable);
            namespaceManager.AddNamespace("p", ProjectNamespace);

            XmlElement multicast = (XmlElement)this.xmlDocument.SelectSingleNode("/p:Project/p:Multicast", namespaceManager);
            if(multicast == null)
            {
                multicast = this.xmlDocument.CreateElement("Multicast", ProjectNamespace);
                this.GetProjectNode().AppendChild(multicast);
            }

            XmlElement parent;
            if (condition != null)
            {
                string escapedCondition = XPathHelper.EscapeLiteral(condition);
                
                // A When element whose Condition equals the given condition is reused; otherwise a
                // new one is created.
                parent = (XmlElement) multicast.SelectSingleNode(string.Format("p:When[@Condition={0}]", escapedCondition), namespaceManager);
                if (parent == null)
                {
                    parent = this.xmlDocument.CreateElement("When", ProjectNamespace);
                    parent.SetAttribute("Condition", condition);
                    multicast.AppendChild(parent);
                }
            }
            else
            {
                parent = multicast;
            }

            string newNamespace = string.Format("clr-namespace:{0};assembly:{1}", ns, assembly);
            // The element's namespace encodes the CLR namespace and assembly, and its prefix comes
            // from GetPrefix. Each entry in properties becomes an attribute.
            XmlElement newNode = this.xmlDocument.CreateElement(this.GetPrefix(newNamespace), name, newNamespace);
            
            foreach (KeyValuePair<string, string> property in properties)
            {
                newNode.SetAttribute(property.Key,property.Value);
            }
            parent.AppendChild(newNode);
           
        }

        public void UpdateMulticastAspect(XmlCustomAttributeModel oldMulticastAspect, IDictionary<string, string> newProperties)
        {
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(this.xmlDocument.NameTable);
            namespaceManager.AddNamespace("p", ProjectNamespace);
            namespaceManager.AddNamespace("n", oldMulticastAspect.AttributeNamespace);
            // Builds a predicate such as "[@A=… and @B=…]" from the old properties, with each
            // value escaped. The builder starts at length 1 with "[", so " and " goes only before
            // the second and later conditions.
            string attributeSelection = oldMulticastAspect.AttributeProperties.Aggregate(
                new StringBuilder("["), (sb, kv) => sb.Append(sb.Length > 1 ? " and " : string.Empty).AppendFormat("@{0}={1}", kv.Key, XPathHelper.EscapeLiteral(kv.Value)))
                .Append("]").ToString();

            // With no old properties the predicate is "[]" (length 2) and is dropped, so every
            // aspect with that name matches. Only direct children of Multicast are searched, not
            // those inside When.
            XmlNodeList multicastAspects = this.xmlDocument.SelectNodes($"/p:Project/p:Multicast/n:{oldMulticastAspect.AttributeName}{(attributeSelection.Length>2?attributeSelection:string.Empty) }", namespaceManager);
            if (multicastAspects != null)
            {
                foreach (XmlElement element in multicastAspects.Cast<XmlElement>())
                {
                    foreach (KeyValuePair<string, string> property in newProperties)
                    {
                        // Attributes are overwritten or added, and attributes not named in
                        // newProperties are kept.
                        element.SetAttribute(property.Key, property.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null, not an empty array, when there is no Multicast element.
        /// </summary>
        public XmlCustomAttributeModel[] GetMulticastAspects()
        {
            
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(this.xmlDocument.NameTable);
            namespaceManager.AddNamespace("p", ProjectNamespace);

            XmlNode multicast = this.xmlDocument.SelectSingleNode("/p:Project/p:Multicast", namespaceManager);
            if (multicast != null)
            {
                // Every child node, including When elements and comments, is wrapped in an
                // XmlCustomAttributeModel.
                return multicast.ChildNodes.Cast<XmlNode>().Select(n => new XmlCustomAttributeModel(n)).ToArray();
            }
            else
            {
                return null;
            }
        }
        
        public void Save()
        {
            // Writes the whole in-memory document over the file, including any edits made since
            // loading.
            this.xmlDocument.Save(this.fileName);
        }

        public static void Transform(Project project, Func<ProjectDocument, bool> action)
        {
            // Open the file and let it held open until we are done.
            ProjectDocument d = GetInstance(project, true);
            
            // The first save triggers the compilation pipeline. It is important that the document 
            // is saved before we call any tasks, because the preprocessor may overwite it.
            d.Save();

            // The callback's result controls both saving and reopening. False leaves its edits
            // unsaved, and only the save made before the call reaches disk.
            bool reopen = action(d);

            if (reopen)
            {
                d.Save();
                // GetInstanceFromProjectItem closed the editor copy when loading, so this shows
                // the updated file again.
                d.projectItem.Open();
            }
         }

        /// <summary>
        /// Gets or creates the .pssln and runs the callback. The file is saved only when the
        /// callback returns true, and it is never reopened in the editor.
        /// </summary>
        public static void Transform(Solution solution, Func<ProjectDocument, bool> action)
        {
            // Open the file and let it held open until we are done.
            ProjectDocument d = GetInstance(solution, true);

            // No need to save it now like PSPROJ. It can be compiled after saving it.

            bool save = action(d);

            // Changing the file in the project now does not trigger the preprocessor, but also
            // we don't have to save it.
            if (save)
            {
                d.Save();
            }

        }

        /// <summary>
        /// Removes the item from its project or solution through EnvDTE, then deletes the file from
        /// disk.
        /// </summary>
        public void Remove()
        {
            this.projectItem.Remove();
            File.Delete(this.fileName);
        }

    }
}
