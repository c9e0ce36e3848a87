/*
 * Rewrites MSBuild project files in place so that their references, and optionally their Import,
 * point at a new set of assembly files and a targets file. A static table maps old assembly short
 * names to replacement files relative to the targets directory, or to null for references that are
 * dropped; Map can redirect those files from a text file. ProcessProject loads a project and
 * normalizes each matching Reference's Include and, optionally, its HintPath. In source-control
 * mode it also fixes the Import and adds a DontImportPostSharp property, and with remove it strips
 * these instead. A backup copy is made and the file saved only when at least one change was
 * counted, and each change is logged to the TextWriter given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Reflection;

namespace PostSharp.UI.Convert
{
    class ProjectConverter
    {
        /// <summary>
        /// Root elements in any other namespace are rejected as not being MSBuild projects.
        /// </summary>
        private const string msbuildNamespace = "http://schemas.microsoft.com/developer/msbuild/2003";
        /// <summary>
        /// Keys are compared ignoring case, so 'postsharp.laos' matches. Values are relative to the
        /// targets directory, and null marks a reference to delete. The table is static and Map
        /// replaces it, so a remap affects every converter instance.
        /// </summary>
        static Dictionary<string, string> assemblies = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Every loaded document uses nameTable, as this manager does, and its 'm' prefix names the
        /// MSBuild namespace in all XPath queries.
        /// </summary>
        static readonly XmlNamespaceManager nsManager;
        static readonly XmlNameTable nameTable = new NameTable();

        private readonly TextWriter log;
        private readonly string postsharpAbsoluteDirectory;

        static ProjectConverter()
        {
            // Initialize the dictionary that associates an AssemblyRef with an actual file.
            assemblies.Add("PostSharp","Reference Assemblies\\.NET Framework 2.0\\PostSharp.dll");
            assemblies.Add("PostSharp.Public","Reference Assemblies\\.NET Framework 2.0\\PostSharp.dll");
            assemblies.Add("PostSharp.Public.SL","Reference Assemblies\\Silverlight 3.0\\PostSharp.SL.dll");
            assemblies.Add("PostSharp.SL","Reference Assemblies\\Silverlight 3.0\\PostSharp.SL.dll");
            assemblies.Add("PostSharp.Public.CF","Reference Assemblies\\.NET Compact Framework 2.0\\PostSharp.CF.dll");
            assemblies.Add("PostSharp.CF","Reference Assemblies\\.NET Compact Framework 2.0\\PostSharp.CF.dll");
            assemblies.Add("PostSharp.Core","Diag\\PostSharp.Sdk.dll");
            assemblies.Add("PostSharp.Sdk","Diag\\PostSharp.Sdk.dll");
            assemblies.Add("PostSharp.Laos","Reference Assemblies\\.NET Framework 2.0\\PostSharp.Laos.dll");
            assemblies.Add("PostSharp.Laos.SL","Reference Assemblies\\Silverlight 3.0\\PostSharp.Laos.SL.dll");
            assemblies.Add("PostSharp.Laos.CF","Reference Assemblies\\.NET Compact Framework 2.0\\PostSharp.Laos.CF.dll");
            // A null value makes ProcessProject delete this reference instead of replacing it.
            assemblies.Add("PostSharp.Laos.Weaver",null);

            // Static field initializers run before this body, so nameTable is already set here.
            nsManager = new XmlNamespaceManager(nameTable);
            nsManager.AddNamespace("m", msbuildNamespace);


        }

        /// <summary>
        /// Each line has the form 'oldFile: newFile' and is split at the first colon only. Every
        /// key whose current file equals oldFile, ignoring case, is pointed at newFile; a line for
        /// the .NET Framework 2.0 PostSharp.dll path moves both 'PostSharp' and 'PostSharp.Public'.
        /// Matching uses the table as it was before the call, and the new table is swapped in only
        /// after the whole file has been read.
        /// </summary>
        public void Map( string file )
        {
            Dictionary<string, string> newAssemblies = new Dictionary<string, string>(assemblies);


            using ( StreamReader reader = File.OpenText( file ) )
            {
                string line;
                while ( (line = reader.ReadLine()) != null )
                {
                    string[] tokens = line.Split(new[] {':'}, 2);

                    string oldFile = tokens[0].Trim();
                    string newFile = tokens[1].Trim();
                    foreach ( KeyValuePair<string, string> keyValuePair in assemblies )
                    {
                        if ( string.Equals(oldFile, keyValuePair.Value,
                                           StringComparison.InvariantCultureIgnoreCase ) )
                        {
                            newAssemblies[keyValuePair.Key] = newFile;
                        }
                    }
                }
            }

            assemblies = newAssemblies;
        }

        /// <summary>
        /// Builds a path from a directory to a target. Different roots return the absolute target.
        /// From X:\a\b\proj to X:\a\tools, the shared parts are X: and a (2); the two remaining
        /// parts give '..\..', and 'tools' is appended, giving '..\..\tools'.
        /// </summary>
        private static string EvaluateRelativePath(string mainDirPath, string absoluteFilePath)
        {
            mainDirPath = Path.GetFullPath(mainDirPath);
            absoluteFilePath = Path.GetFullPath(absoluteFilePath);


            if (!String.Equals(Path.GetPathRoot(mainDirPath), Path.GetPathRoot(absoluteFilePath),
                               StringComparison.InvariantCultureIgnoreCase))
            {
                return absoluteFilePath;
            }

            string[] firstPathParts = mainDirPath.Trim(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);
            string[] secondPathParts = absoluteFilePath.Trim(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar);

            int samePartsCount = 0;

            for (int i = 0; i < Math.Min(firstPathParts.Length, secondPathParts.Length); i++)
            {
                // Parts are compared after lower-casing, so differences in case still count as the
                // same folder.
                if (!firstPathParts[i].ToLower().Equals(secondPathParts[i].ToLower()))
                {
                    break;
                }
                samePartsCount++;
            }

            if (samePartsCount == 0)
            {
                return absoluteFilePath;
            }

            string newPath = string.Empty;

            for ( int i = samePartsCount; i < firstPathParts.Length; i++ )
            {
                if ( i > samePartsCount )
                    newPath += Path.DirectorySeparatorChar;
                newPath += "..";
            }

            // If the target lies inside the directory, no '..' is produced and the path starts
            // with '.', e.g. X:\a to X:\a\tools gives '.\tools'.
            if (newPath.Length == 0)
            {
                newPath = ".";
            }

            for (int i = samePartsCount; i < secondPathParts.Length; i++)
            {
                newPath += Path.DirectorySeparatorChar;
                newPath += secondPathParts[i];
            }

            return newPath;
        }

        /// <summary>
        /// A null postsharpDir leaves postsharpAbsoluteDirectory null, and ProcessProject then
        /// computes no relative path to it.
        /// </summary>
        public ProjectConverter(string postsharpDir, TextWriter log)
        {
            this.log = log;

            if (postsharpDir != null)
            {
                postsharpAbsoluteDirectory = Path.GetFullPath(postsharpDir);
            }
        }

        /// <summary>
        /// Returns true only when the file was modified and saved. With remove, every mapped
        /// reference is deleted, and the Import and the DontImportPostSharp property are removed.
        /// </summary>
        public bool ProcessProject(string projectFileName, bool prepareForSourceControl, bool remove)
        {
            // Evaluate the way from the project file to PostSharp.targets.
            string postsharpTargetsFromProject = null;
            if (postsharpAbsoluteDirectory != null)
            {
                this.log.WriteLine("projectFileName='" + projectFileName + "'");
                this.log.WriteLine("postsharpAbsoluteDirectory='" + postsharpAbsoluteDirectory + "'");

                // Relative path from the project's folder to the targets directory, e.g.
                // '..\..\tools', used as the prefix for HintPath and Import values.
                postsharpTargetsFromProject = EvaluateRelativePath(Path.GetDirectoryName(projectFileName), postsharpAbsoluteDirectory);
            }

            this.log.WriteLine();
            this.log.WriteLine("Processing {0}.", projectFileName);

            // Loading MSBuild file
            XmlDocument document = new XmlDocument(nameTable);
            // With no resolver, external resources such as DTDs are not fetched while loading.
            document.XmlResolver = null;
            document.Load(projectFileName);

            if ( document.DocumentElement.NamespaceURI != msbuildNamespace )
                throw new Exception("The file is not an MSBuild project.");

            // Modifying references.
            int changeCount = 0;
            // Copied with ToList because references may be removed from the document inside the
            // loop.
            foreach (XmlElement reference in document.SelectNodes("/m:Project/m:ItemGroup/m:Reference", nsManager).Cast<XmlElement>().ToList())
            {
                string includeName = reference.GetAttribute("Include");

                string assemblyRef;

                // We have two types of references: we can either refer an a file without version, public key token, etc. or a full 
                // assembly which short display name cannot be mapped by the Assembly infrastructure.
                if (includeName.Contains("\\"))
                {
                    // We have a full file name.
                    assemblyRef = Path.GetFileNameWithoutExtension(includeName);
                }
                else
                {
                    // We have an assembly name short display name.
                    AssemblyName assemblyName = new AssemblyName(includeName);

                    // AssemblyName parses the display name, so 'PostSharp.Laos, Culture=neutral'
                    // gives 'PostSharp.Laos'. A malformed name throws, and the caller reports the
                    // project as failed.
                    assemblyRef = assemblyName.Name;
                }

                // Apply remapping for AssemblyRef.
                if (assemblies.ContainsKey(assemblyRef))
                {
                    string newRefFile = assemblies[assemblyRef];

                    // With remove, every mapped reference is deleted, even one that has a
                    // replacement file.
                    if ( newRefFile == null || remove )
                    {
                        // We must remove this reference. There is no equivalent in PostSharp 2.1.
                        this.log.WriteLine("{0}: removing the reference '{1}'.", projectFileName, assemblyRef );
                        changeCount++;
                        reference.ParentNode.RemoveChild( reference );
                    }
                    else
                    {
                        // We must replace the reference by another reference.
                        string newReferenceFileNameWithoutExtension = Path.GetFileNameWithoutExtension(newRefFile);
                        string newIncludeName = newRefFile;
                        // The Include becomes a full display name built from the replacement
                        // file's name, e.g. Diag\PostSharp.Sdk.dll gives 'PostSharp.Sdk,
                        // Version=...'. An Include that already matches, ignoring case, is left
                        // alone, so a second run counts no change.
                        string expectedReference = newReferenceFileNameWithoutExtension +
                                                   ", Version=2.1.0.0, Culture=neutral, PublicKeyToken=b13fd38b8f9c99d7, processorArchitecture=MSIL";

                        if (!includeName.Equals(expectedReference, StringComparison.InvariantCultureIgnoreCase))
                        {
                            this.log.WriteLine("{0}: correcting Include for reference {1}.", projectFileName, assemblyRef);
                            reference.SetAttribute("Include", expectedReference);
                            changeCount++;
                        }

                        if (prepareForSourceControl)
                        {
                            // The HintPath is the relative targets directory joined with the table
                            // path, e.g. '..\..\tools' plus 'Reference
                            // Assemblies\...\PostSharp.dll'.
                            newIncludeName = Path.Combine(postsharpTargetsFromProject, newIncludeName);
                            XmlNodeList hintPathNodes = reference.GetElementsByTagName("HintPath", msbuildNamespace);
                            // Throwing here aborts the project before Save, so the file stays as
                            // it was.
                            if (hintPathNodes.Count > 1)
                                throw new Exception("More than one HintPath.");
                            if (hintPathNodes.Count == 0)
                            {
                                this.log.WriteLine("{0}: adding HintPath for reference {1}.", projectFileName, assemblyRef);
                                XmlElement hintPath = document.CreateElement("HintPath", msbuildNamespace);
                                hintPath.AppendChild(document.CreateTextNode(newIncludeName));
                                reference.AppendChild(hintPath);
                                changeCount++;
                            }
                            else
                            {
                                XmlElement hintPathNode = (XmlElement) hintPathNodes[0];
                                // If the value differs (ignoring case), RemoveAll clears the
                                // element's children and attributes, and a single text node with
                                // the new path is added.
                                if (hintPathNode.InnerText == null ||
                                    !hintPathNode.InnerText.Equals(newIncludeName, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    this.log.WriteLine("{0}: fixing HintPath for reference {1}.", projectFileName, assemblyRef);
                                    hintPathNode.RemoveAll();
                                    hintPathNode.AppendChild(document.CreateTextNode(newIncludeName));
                                    changeCount++;
                                }
                            }
                        }

                    }
                }
            }

            



            // Change the "Import" element
            if (prepareForSourceControl || remove)
            {

                // Locate the DontImportPostSharp
                bool hasDontImportPostSharpProperty = false;
                // Only a property whose text trims to 'True' in any case counts: ' true ' matches,
                // while 'False' does not, and in that case a new property is added further down.
                foreach (XmlElement dontImport in
                    document.SelectNodes("/m:Project/m:PropertyGroup/m:DontImportPostSharp", nsManager).Cast<XmlElement>().ToList())
                {
                    if ((dontImport.InnerText ?? "").Trim().Equals("True", StringComparison.InvariantCultureIgnoreCase))
                    {
                        hasDontImportPostSharpProperty = true;
                        if (remove)
                        {
                            this.log.WriteLine("{0}: Removing property DontImportPostSharp.", projectFileName);
                            changeCount++;
                            dontImport.ParentNode.RemoveChild(dontImport);

                        }

                    }
                }


                // Locate the Import elements
                XmlElement importPostSharp = null;
                XmlElement importLanguage = null;
                // Null when removing; it is read only on the branches taken when remove is false.
                string neededPath = remove ? null : Path.Combine(postsharpTargetsFromProject, "PostSharp.targets");
                foreach (XmlElement import in document.SelectNodes("/m:Project/m:Import", nsManager).Cast<XmlElement>().ToList())
                {
                    string projectFile = import.GetAttribute("Project");
                    string projectFileName2 = Path.GetFileName(projectFile);
                    // Matched by file name only, so an Import with any directory prefix is found
                    // and then corrected to neededPath.
                    switch (projectFileName2.ToLowerInvariant())
                    {
                        case "postsharp.targets":
                            importPostSharp = import;

                            if (remove)
                            {
                                this.log.WriteLine("{0}: Removing Import", projectFileName);
                                changeCount++;
                                importPostSharp.ParentNode.RemoveChild(importPostSharp);
                            }
                            else
                            {
                                if (!neededPath.Equals(projectFile, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    this.log.WriteLine("{0}: fixing Import.", projectFileName);
                                    import.SetAttribute("Project", neededPath);
                                    changeCount++;
                                }
                            }
                            break;


                        // Remembered as the insertion point for the new property group; if several
                        // language imports exist, the last one wins.
                        case "microsoft.visualbasic.targets":
                        case "microsoft.csharp.targets":

                            importLanguage = import;
                            break;

                    }
                }


                // Fix Import and DontImportPostsharp
                if (!remove)
                {
                    if (importPostSharp == null)
                    {
                        this.log.WriteLine("{0}: adding an Import", projectFileName);

                        importPostSharp = document.CreateElement("Import", msbuildNamespace);
                        importPostSharp.SetAttribute("Project", neededPath);
                        // A new Import is appended as the last child of the project.
                        document.DocumentElement.AppendChild(importPostSharp);
                        changeCount++;
                    }

                    if (!hasDontImportPostSharpProperty)
                    {
                        this.log.WriteLine("{0}: defining property DontImportPostSharp", projectFileName);

                        XmlComment comment =
                            document.CreateComment( " Prevent PostSharp.targets to be automatically imported if PostSharp has been installed on the computer using the setup program. " );

                        XmlElement propertyGroup = document.CreateElement("PropertyGroup", msbuildNamespace);
                        XmlElement dontImport = document.CreateElement("DontImportPostSharp", msbuildNamespace);
                        propertyGroup.AppendChild(dontImport);
                        XmlText value = document.CreateTextNode("True");
                        dontImport.AppendChild(value);


                        // InsertBefore with a null reference node appends at the end, so without a
                        // language import the group lands last, after any newly added Import.
                        document.DocumentElement.InsertBefore(propertyGroup, importLanguage);
                        // Inserted second so the comment sits directly above the new property
                        // group.
                        document.DocumentElement.InsertBefore(comment, propertyGroup);

                        changeCount++;
                    }


                }
            }

            // The backup is copied first, to a name that never overwrites an earlier backup, and
            // only then is the original overwritten by Save.
            if (changeCount > 0)
            {
                this.log.WriteLine("{0}: {1} change(s). Saving the file.", projectFileName, changeCount);
                File.Copy(projectFileName, GetBackupFileName(projectFileName));
                document.Save(projectFileName);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first free name in the series file.bak, file.1.bak, file.2.bak, and so on.
        /// If file.bak and file.1.bak exist, it returns file.2.bak.
        /// </summary>
        private static string GetBackupFileName(string file)
        {
            string result = file + ".bak";
            if ( !File.Exists(result) ) return result;

            int i = 1;
            while ( File.Exists(result=String.Format("{0}.{1}.bak", file, i)) )
                i++;

            return result;
        }

    }
}
