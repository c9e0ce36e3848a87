/*
 * Rewrites MSBuild project files so that references to a fixed set of assembly short names either
 * point at known hint paths or are removed. It can also add or strip a targets import and a
 * DontImportPostSharp property. A static table maps each recognized short name to a path relative
 * to a tool directory, and Map can replace its entries from a text file before any projects are
 * processed. ProcessProject loads one project, queries it through a shared namespace manager and
 * counts each edit it makes; only when the count is nonzero does it back up the original and save
 * over it. EvaluateRelativePath turns the configured tool directory into a path relative to each
 * project's folder.
 */
namespace PostSharp.HQ.Convert
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml;

    internal class ProjectConverter
    {
        /// <summary>
        /// Accepted projects must have their root element in this namespace, and every query and
        /// created element uses it, so new nodes match the existing ones.
        /// </summary>
        private const string msbuildNamespace = "http://schemas.microsoft.com/developer/msbuild/2003";

        private readonly TextWriter log;

        private readonly string postsharpAbsoluteDirectory;

        /// <summary>
        /// Keyed case-insensitively by short assembly name. Each value is a hint path relative to
        /// the tool directory, and a null value marks a reference that is always removed rather
        /// than fixed. The field is static and reassignable, so a Map call changes the table that
        /// every converter sees.
        /// </summary>
        private static Dictionary<string, string> assemblies =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Binds the prefix "m" to the MSBuild namespace for the XPath queries in ProcessProject;
        /// it and each loaded document are built on the same name table.
        /// </summary>
        private static readonly XmlNamespaceManager nsManager;

        private static readonly XmlNameTable nameTable;

        static ProjectConverter()
        {
            nameTable = new NameTable();

            assemblies.Add("PostSharp", @"Reference Assemblies\.NET Framework 2.0\PostSharp.dll");
            assemblies.Add("PostSharp.Public", @"Reference Assemblies\.NET Framework 2.0\PostSharp.dll");

            assemblies.Add("PostSharp.Public.SL", @"Reference Assemblies\Silverlight 3.0\PostSharp.SL.dll");
            assemblies.Add("PostSharp.SL", @"Reference Assemblies\Silverlight 3.0\PostSharp.SL.dll");

            assemblies.Add("PostSharp.Public.CF", @"Reference Assemblies\.NET Compact Framework 2.0\PostSharp.CF.dll");
            assemblies.Add("PostSharp.CF", @"Reference Assemblies\.NET Compact Framework 2.0\PostSharp.CF.dll");

            assemblies.Add("PostSharp.Core", @"Diag\PostSharp.Sdk.dll");
            assemblies.Add("PostSharp.Sdk", @"Diag\PostSharp.Sdk.dll");

            assemblies.Add("PostSharp.Laos", @"Reference Assemblies\.NET Framework 2.0\PostSharp.Laos.dll");
            assemblies.Add("PostSharp.Laos.SL", @"Reference Assemblies\Silverlight 3.0\PostSharp.Laos.SL.dll");
            assemblies.Add("PostSharp.Laos.CF", @"Reference Assemblies\.NET Compact Framework 2.0\PostSharp.Laos.CF.dll");

            assemblies.Add("PostSharp.Laos.Weaver", null);

            nsManager = new XmlNamespaceManager(nameTable);
            nsManager.AddNamespace("m", msbuildNamespace);
        }

        /// <summary>
        /// A null directory leaves the absolute path null, so ProcessProject computes no relative
        /// path; that path is needed only for hint paths and the import, which are written when
        /// preparing for source control.
        /// </summary>
        public ProjectConverter(string postsharpDir, TextWriter log)
        {
            this.log = log;

            if (postsharpDir != null)
                postsharpAbsoluteDirectory = Path.GetFullPath(postsharpDir);
        }

        /// <summary>
        /// Each line is read as "path: location" and split at the first colon only, so a location
        /// holding a colon, such as a drive letter, stays whole. Every short name whose current
        /// mapped path equals the part before the colon, ignoring case, is remapped to the trimmed
        /// location. For example, "Diag\PostSharp.Sdk.dll: C:\x\Sdk.dll" moves both PostSharp.Core
        /// and PostSharp.Sdk to the new location.
        /// </summary>
        public void Map(string file)
        {
            // Writes go to a copy so the loop below keeps enumerating and matching against the
            // unmodified table; when several lines hit the same key, the last one wins.
            Dictionary<string, string> newAssemblies = new Dictionary<string, string>(assemblies);

            using (StreamReader reader = File.OpenText(file))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {

                    string[] lineParts = line.Split(new[] {':'}, 2);

                    string shortName = lineParts[0].Trim();
                    string location = lineParts[1].Trim();

                    foreach (KeyValuePair<string, string> assemblyMapping in assemblies)
                    {
                        if (string.Equals(shortName, assemblyMapping.Value, StringComparison.OrdinalIgnoreCase))
                            newAssemblies[assemblyMapping.Key] = location;
                    }
                }
            }

            // Swapping the static reference publishes the new table to every converter at once;
            // ProcessProject calls made before this point used the old mappings.
            assemblies = newAssemblies;
        }

        /// <summary>
        /// Returns true only when at least one change was made and the file was saved. With remove
        /// set, it strips recognized references, the targets import and True-valued
        /// DontImportPostSharp properties. Otherwise it gives references a fixed Include; when
        /// prepareForSourceControl is also set, it adds a hint path, the import and the property,
        /// all pointing at the tool directory relative to the project.
        /// </summary>
        public bool ProcessProject(string projectFileName, bool prepareForSourceControl, bool remove)
        {
            // Compute the relative path from the project folder to the PostSharp folder.
            string postsharpRelativeDirectory = null;
            // Example: a project in C:\src\app and a tool directory of C:\tools give "..\..\tools"
            // from EvaluateRelativePath.
            if (postsharpAbsoluteDirectory != null)
            {
                log.WriteLine("projectFileName='" + projectFileName + "'");
                log.WriteLine("postsharpAbsoluteDirectory='" + postsharpAbsoluteDirectory + "'");
                postsharpRelativeDirectory =
                    EvaluateRelativePath(Path.GetDirectoryName(projectFileName), postsharpAbsoluteDirectory);
            }

            log.WriteLine();
            log.WriteLine("Processing {0}.", projectFileName);
            // Loading on the shared name table keeps the document's names consistent with those
            // held by the namespace manager used in the queries below.
            XmlDocument projectDocument = new XmlDocument(nameTable);
            projectDocument.Load(projectFileName);

            // Rejects any project whose root element is outside the MSBuild namespace, before
            // anything is changed.
            if (projectDocument.DocumentElement.NamespaceURI != msbuildNamespace)
                throw new Exception("The file is not an MSBuild project.");

            // Every edit increments this count, and it alone decides whether the file is backed up
            // and saved.
            int changesCount = 0;

            // Check the <Reference> tags.
            foreach (XmlElement referenceElement in projectDocument.SelectNodes("/m:Project/m:ItemGroup/m:Reference", nsManager).Cast<XmlElement>().ToList())
            {
                // Abstract the reference's simple name (without assembly name and version).
                string include = referenceElement.GetAttribute("Include");

                // An Include holding a backslash is treated as a file path, so the name is its
                // file name without extension. Otherwise the Include is parsed as an assembly
                // display name, which drops version, culture and key. Both forms of the same
                // reference therefore yield the same key for the case-insensitive lookup.
                string shortName;
                if (include.Contains("\\"))
                    shortName = Path.GetFileNameWithoutExtension(include);
                else
                    shortName = new AssemblyName(include).Name;

                // Check if the reference is to one of PostSharp assemblies.
                if (assemblies.ContainsKey(shortName))
                {
                    // A null entry or the remove flag deletes the reference; every other match is
                    // rewritten in place.
                    string newHintPath = assemblies[shortName];

                    // The reference must be removed.

                    if (newHintPath == null || remove)
                    {
                        log.WriteLine("{0}: removing the reference '{1}'.", projectFileName, shortName);
                        changesCount++;

                        referenceElement.ParentNode.RemoveChild(referenceElement);
                    }

                    // The reference must be fixed.
                    else
                    {
                        string assemblyName = Path.GetFileNameWithoutExtension(newHintPath);
                        string hintPath = newHintPath;
                        // The Include is rebuilt from the hint path's file name plus a fixed
                        // version, culture, public key token and architecture, so references
                        // mapped to the same file end up with identical Include values.
                        string newInclude = assemblyName +
                                            ", Version=2.1.0.0, Culture=neutral, PublicKeyToken=b13fd38b8f9c99d7, processorArchitecture=MSIL";

                        // Check if we need to fix the Include attribute
                        if (!include.Equals(newInclude, StringComparison.OrdinalIgnoreCase))
                        {
                            log.WriteLine("{0}: correcting Include for reference {1}.", projectFileName, shortName);
                            // Set only when the text differs ignoring case, so an Include that
                            // already matches is not counted as a change.
                            referenceElement.SetAttribute("Include", newInclude);
                            changesCount++;
                        }

                        // Fix the HintPath
                        if (prepareForSourceControl)
                        {
                            // The relative tool directory is prefixed here: in the example above,
                            // the Diag entry becomes "..\..\tools\Diag\PostSharp.Sdk.dll".
                            hintPath = Path.Combine(postsharpRelativeDirectory, hintPath);

                            XmlNodeList hintPathNodes = referenceElement.GetElementsByTagName("HintPath", msbuildNamespace);
                            // A reference with several HintPath descendants in the namespace is
                            // rejected rather than guessing which one to update; the exception
                            // leaves the file unsaved.
                            if (hintPathNodes.Count > 1)
                                throw new Exception("More than one HintPath.");

                            if (hintPathNodes.Count == 0)
                            {
                                log.WriteLine("{0}: adding HintPath for reference {1}.", projectFileName, shortName);
                                XmlElement hintPathNode = projectDocument.CreateElement("HintPath", msbuildNamespace);
                                hintPathNode.AppendChild(projectDocument.CreateTextNode(hintPath));
                                referenceElement.AppendChild(hintPathNode);
                                changesCount++;
                            }
                            else
                            {
                                XmlElement hintPathNode = (XmlElement) hintPathNodes[0];

                                // The text is replaced only when it differs from the computed
                                // path, ignoring case. RemoveAll also clears any attributes on the
                                // element before the new text is added.
                                if ((hintPathNode.InnerText == null ||
                                     !hintPathNode.InnerText.Equals(hintPath, StringComparison.OrdinalIgnoreCase)))
                                {
                                    log.WriteLine("{0}: fixing HintPath for reference {1}.",
                                                         projectFileName,
                                                         shortName);
                                    hintPathNode.RemoveAll();
                                    hintPathNode.AppendChild(projectDocument.CreateTextNode(hintPath));
                                    changesCount++;
                                }
                            }
                        }
                    }
                }
            }

            // Check that the project imports the PostSharp targets.
            if (prepareForSourceControl || remove)
            {
                // Check the existence of the DontImportPostSharp property.
                bool hasDontImportPostSharp = false;

                // Copying the matches into a list lets the loop remove elements without disturbing
                // the enumeration.
                foreach(XmlElement dontImportPostSharpElement in projectDocument.SelectNodes("/m:Project/m:PropertyGroup/m:DontImportPostSharp", nsManager).Cast<XmlElement>().ToList())
                {
                    // Only a value of "True", after trimming and ignoring case, counts. Other
                    // values neither stop a new property from being added nor get removed.
                    if ((dontImportPostSharpElement.InnerText ?? "" ).Trim().Equals("True", StringComparison.OrdinalIgnoreCase))
                    {
                        hasDontImportPostSharp = true;

                        if (remove)
                        {
                            log.WriteLine("{0}: Removing property DontImportPostSharp.", projectFileName);
                            changesCount++;
                            dontImportPostSharpElement.ParentNode.RemoveChild(dontImportPostSharpElement);
                        }
                    }
                }

                // Check existing imports.
                XmlElement importPostSharpElement = null;
                XmlElement importVisualBasicElement = null;

                // Null in remove mode, because nothing is added or rewritten then.
                string targetsToImport = remove ? null : Path.Combine(postsharpRelativeDirectory, "PostSharp.targets");
                // Only top-level Import elements are examined. An Import with no Project attribute
                // gives an empty file name and matches no case.
                foreach (XmlElement importElement in projectDocument.SelectNodes("/m:Project/m:Import", nsManager).Cast<XmlElement>().ToList())
                {
                    string project = importElement.GetAttribute("Project");
                    string fileName = Path.GetFileName(project);

                    // Matching is by file name alone, so an import of the targets file from any
                    // folder is recognized and then rewritten or removed. A language targets
                    // import is remembered as the insertion point for a new property group.
                    switch (fileName.ToLowerInvariant())
                    {
                        case "postsharp.targets":
                            importPostSharpElement = importElement;
                            if (remove)
                            {
                                log.WriteLine("{0}: Removing Import", projectFileName);
                                changesCount++;
                                importPostSharpElement.ParentNode.RemoveChild(importPostSharpElement);
                            }
                            else
                            {

                                // continue moves on to the next Import, so an already correct path
                                // is not counted as a change.
                                if (targetsToImport.Equals(project, StringComparison.OrdinalIgnoreCase))
                                    continue;

                                log.WriteLine("{0}: fixing Import.", projectFileName);
                                importElement.SetAttribute("Project", targetsToImport);
                                changesCount++;
                            }
                            break;

                        case "microsoft.visualbasic.targets":
                        case "microsoft.csharp.targets":
                            importVisualBasicElement = importElement;
                            break;
                    }
                }

                if (!remove)
                { 
                    // When no matching import was found, a new one is appended as the last child
                    // of the root element.
                    if (importPostSharpElement == null)
                    {
                        log.WriteLine("{0}: adding an Import", projectFileName);
                        importPostSharpElement = projectDocument.CreateElement("Import", msbuildNamespace);
                        importPostSharpElement.SetAttribute("Project", targetsToImport);
                        projectDocument.DocumentElement.AppendChild(importPostSharpElement);
                        changesCount++;
                    }

                    // The property is added only when no True-valued one already exists.
                    if (!hasDontImportPostSharp)
                    {
                        log.WriteLine("{0}: defining property DontImportPostSharp", projectFileName);
                        XmlComment comment =
                            projectDocument.CreateComment(
                                " Prevent PostSharp.targets to be automatically imported if PostSharp has been installed on the computer using the setup program. ");
                        XmlElement propertyGroup = projectDocument.CreateElement("PropertyGroup", msbuildNamespace);
                        XmlElement dontImportPostSharp =
                            projectDocument.CreateElement("DontImportPostSharp", msbuildNamespace);
                        propertyGroup.AppendChild(dontImportPostSharp);
                        XmlText text = projectDocument.CreateTextNode("True");
                        dontImportPostSharp.AppendChild(text);
                        // The group goes immediately before the remembered C# or Visual Basic
                        // targets import. When none was found, the reference is null and
                        // InsertBefore appends the group at the end of the root. The comment is
                        // then placed just ahead of the group.
                        projectDocument.DocumentElement.InsertBefore(propertyGroup, importVisualBasicElement);
                        projectDocument.DocumentElement.InsertBefore(comment, propertyGroup);
                        changesCount++;
                    }
                }
            }

            // Save.
            if (changesCount > 0)
            {
                log.WriteLine("{0}: {1} change(s). Saving the file.", projectFileName, changesCount);
                // The backup is made before saving so the unmodified file survives.
                // GetBackupFileName picks a name that does not yet exist, so earlier backups are
                // kept.
                File.Copy(projectFileName, GetBackupFileName(projectFileName));
                projectDocument.Save(projectFileName);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Example: for app.csproj this returns app.csproj.bak if that is free; otherwise it tries
        /// app.csproj.1.bak, app.csproj.2.bak and so on, and returns the first one that is missing.
        /// </summary>
        private static string GetBackupFileName(string file)
        {
            string backupPath = file + ".bak";

            if (!File.Exists(backupPath))
                return backupPath;

            int i = 1;

            while (File.Exists(backupPath = string.Format("{0}.{1}.bak", file, i)))
                i++;

            return backupPath;
        }

       

        /// <summary>
        /// Gets a file path relative to a main directory from an absolute path.
        /// </summary>
        /// <param name="mainDirPath">Base (absolute) directory path.</param>
        /// <param name="absoluteFilePath">Absolute path to be converted to relative path based on mainDirPath.</param>
        /// <returns>The absolute file path relative to the specified directory path.</returns>
        private static string EvaluateRelativePath(string mainDirPath, string absoluteFilePath)
        {
            // Paths of files and directories can become case insensitive depending on the case sensitivity of the accessing machine.
            // Make all details lower-case to make them comparison insensitive

            mainDirPath = Path.GetFullPath(mainDirPath);
            // Both paths are made absolute so the root and segment comparisons below work on the
            // same form.
            absoluteFilePath = Path.GetFullPath(absoluteFilePath);

            // Paths on different roots, such as different drives, cannot be related, so the
            // absolute path is returned unchanged.
            if (!string.Equals(Path.GetPathRoot(mainDirPath), Path.GetPathRoot(absoluteFilePath),
                               StringComparison.OrdinalIgnoreCase))
            {
                return absoluteFilePath;
            }

            // Trimming separators first keeps a leading or trailing separator from producing an
            // empty first or last segment.
            var mainDirectories =
                mainDirPath.Trim(new[] {Path.DirectorySeparatorChar}).Split(new[] {Path.DirectorySeparatorChar});
            var fileDirectories =
                absoluteFilePath.Trim(new[] {Path.DirectorySeparatorChar}).Split(new[] {Path.DirectorySeparatorChar});
            int xstart = 0;

            // find common base path
            for (int i = 0; i < Math.Min(mainDirectories.Length, fileDirectories.Length); i++)
            {
                // Segments are compared case-insensitively, and xstart ends as the count of
                // leading segments the two paths share.
                if (!mainDirectories[i].ToLower().Equals(fileDirectories[i].ToLower()))
                    break;

                xstart++;
            }

            // When not even the first segment is shared, no relative form is built and the
            // absolute path is returned.
            if (xstart == 0)
                return absoluteFilePath;

            string relative = string.Empty;

            // add "up one dir" for each main dir left over
            for (int i = xstart; i < mainDirectories.Length; i++)
            {
                if (i > xstart)
                    relative += Path.DirectorySeparatorChar;
                relative += "..";
            }

            // A target inside the main directory needs no "..", so "." starts the path: main C:\a
            // and target C:\a\tools give ".\tools".
            if (relative.Length == 0)
                relative = ".";

            // add each directory in the file path past the common base
            for (int i = xstart; i < fileDirectories.Length; i++)
            {
                // Each remaining target segment is appended with a leading separator, which also
                // divides it from the ".." or "." prefix.
                relative += Path.DirectorySeparatorChar;
                relative += fileDirectories[i];
            }

            return relative;
        }
    }
}
