/*
 * Loads build settings for the compile client from every `dotnet-compile-postsharp.cfg` found in
 * the project directory and its ancestor directories. `FindConfigurationFiles` walks upward and
 * pushes each file it finds onto a stack, so `TryLoad` parses the outermost file first and the
 * project's own file last. Each line either sets properties on the shared `BuildClient`, adds to
 * the caller's search path list or disabled framework set, or raises the `verbose`/`attachCli`
 * flags. Errors are written to standard error and make the result false, but parsing continues so
 * that every bad line is reported.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PostSharp.Compiler.Hosting.NetCoreCli
{
    internal static class PostSharpCompilerConfigLoader
    {
        /// <summary>
        /// File name looked for in each directory from the project directory up to the root.
        /// </summary>
        const string ConfigFileName = "dotnet-compile-postsharp.cfg";

        /// <summary>
        /// Returns true only when every file parsed without error; the two out flags start false
        /// and any file can turn them on, but none can turn them off.
        /// </summary>
        public static bool TryLoad(string projectDirectory, string compilerOutputDirectory,
                                   Client.BuildClient buildClient, List<string> searchPaths,
                                   HashSet<string> disabledFrameworks, out bool verbose, out bool attachCli)
        {
            verbose = false;
            attachCli = false;

            var configFiles = FindConfigurationFiles(projectDirectory);
            var isBuildFileValid = true;

            // The stack's top is the root-most file, so closer files are applied later and win for
            // single-valued settings. Example: with configs in /a and /a/b and project /a/b, /a/b
            // is pushed first and /a second, so /a is parsed first and /a/b overrides it.
            while (configFiles.Count > 0)
            {
                // A failed file only clears the flag; the loop still parses the remaining files.
                if (!TryParseConfigurationFile(configFiles.Pop(), compilerOutputDirectory, buildClient, searchPaths,
                                               disabledFrameworks, ref verbose, ref attachCli))
                    isBuildFileValid = false;
            }

            return isBuildFileValid;
        }

        /// <summary>
        /// Parses one file into the shared client; relative paths resolve against this file's own
        /// directory, not the project directory.
        /// </summary>
        static bool TryParseConfigurationFile(string file, string compilerOutputDirectory, Client.BuildClient buildClient, List<string> searchPaths,
            HashSet<string> disabledFrameworks, ref bool verbose, ref bool attachCli)
        {
            var result = true;
            var currentDirectory = Path.GetDirectoryName(file);
            using (var reader = new StreamReader(file))
            {
                var lineNumber = 0;
                string line;
                var inputProjects = new List<string>();
                var inputAddIns = new List<string>();

                // The line counter also counts blank and comment lines, so the numbers in error
                // messages match physical lines in the file.
                while ((line = reader.ReadLine()) != null)
                {
                    lineNumber++;
                    if (string.IsNullOrWhiteSpace(line))
                        continue;
                    // Trimming after the blank check means indented `#` lines are still treated as
                    // comments.
                    line = line.Trim();
                    if (line.StartsWith("#"))
                        continue; // comment

                    if (line.Equals("/AllowRemote", StringComparison.OrdinalIgnoreCase))
                    {
                        buildClient.AllowRemoteExecution = true;
                        continue;
                    }

                    string name, value;
                    // Switches are tested in order and the first match consumes the line; exact
                    // switches use case-insensitive `Equals`, so `/Attach` never swallows
                    // `/AttachCli`.
                    if (TryParsePath(currentDirectory, line, "/X:", out value))
                    {
                        // Project and add-in paths are gathered per file and assigned only after
                        // the whole file is read.
                        inputProjects.Add(value);
                    }
                    else if (line.Equals("/NoLogo", StringComparison.OrdinalIgnoreCase))
                    {
                        buildClient.NoLogo = true;
                    }
                    else if (line.Equals("/Attach", StringComparison.OrdinalIgnoreCase))
                    {
                        buildClient.AttachDebugger = true;
                    }
                    else if (line.Equals("/TraceLicensing", StringComparison.OrdinalIgnoreCase))
                    {
                        buildClient.TraceLicensing = true;
                    }
                    else if (line.Equals("/NoReflection", StringComparison.OrdinalIgnoreCase))
                    {
                        buildClient.DisableReflection = true;
                    }
                    else if (ConfigHelper.TryParseValue(line, "/L:", out value))
                    {
                        buildClient.License = value;
                    }
                    else if (ConfigHelper.TryParseValue(line, "/C:", out value))
                    {
                        buildClient.CompatibilityLevel = value;
                    }
                    else if (TryParseProperty(currentDirectory, file, lineNumber, line, ref result, out name, out value))
                    {
                        // A malformed `/P:` line yields a null name; it was already reported, so
                        // it is skipped here instead of falling through to the invalid-argument
                        // error.
                        if (name == null)
                            continue;
                        var lowerName = name.ToLowerInvariant();
                        // A search path goes both into the caller's list, which grows across lines
                        // and files, and into `Properties`, where the last one read wins.
                        if (lowerName == "searchpath")
                        {
                            searchPaths.Add(value);
                        }

                        buildClient.Properties[name] = value;
                    }
                    else if (TryParsePath(currentDirectory, line, "/A:", out value))
                    {
                        inputAddIns.Add(value);
                    }
                    else if (ConfigHelper.TryParseValue(line, "/T:", out value))
                    {
                        buildClient.TraceCategories.Add(value);
                    }
                    else if (line.Equals("/U", StringComparison.OrdinalIgnoreCase))
                    {
                        buildClient.FailOnUnexpectedMessage = true;
                    }
                    else if (ConfigHelper.TryParseValue(line, "/E:", out value))
                    {
                        buildClient.ExpectedMessages.Add(value);
                    }
                    else if (ConfigHelper.TryParseValue(line, "/D:", out value))
                    {
                        buildClient.DisabledMessages.Add(value);
                    }
                    else if (ConfigHelper.TryParseValue(line, "/S:", out value))
                    {
                        buildClient.EscalatedMessages.Add(value);
                    }
                    else if (TryParsePath(currentDirectory, line, "/M:", out value))
                    {
                        buildClient.MetricsFile = value;
                    }
                    else if (line.Equals("/Verbose", StringComparison.OrdinalIgnoreCase))
                    {
                        verbose = true;
                    }
                    else if (line.Equals("/AttachCli", StringComparison.OrdinalIgnoreCase))
                    {
                        attachCli = true;
                    }
                    else if (ConfigHelper.TryParseValue(line, "/MetricsFileInOutput:", out value))
                    {
                        // Unlike `/M:`, this path is relative to the compiler output directory;
                        // both set `MetricsFile`, so whichever line comes later wins.
                        buildClient.MetricsFile = Path.Combine(compilerOutputDirectory, value);
                    }
                    else if (TryParsePath(currentDirectory, line, "/ToolDirectory:", out value))
                    {
                        buildClient.ToolDirectory = value;
                    }
                    else if (TryParsePath(currentDirectory, line, "/ProgramDataDirectory:", out value))
                    {
                        buildClient.ProgramDataDirectory = value;
                    }
                    else 
                    {
                        Client.HostKind host;
                        // `TryParseHost` also returns true for an unrecognized value, so `Host` is
                        // then set to `HostKind.Invalid` while the file is marked invalid.
                        if (TryParseHost(file, lineNumber, line, ref result, out host))
                        {
                            buildClient.Host = host;
                        }
                        else if (ConfigHelper.TryParseValue(line, "/TargetPlatform:", out value))
                        {
                            buildClient.TargetPlatform = value;
                        }
                        else if (ConfigHelper.TryParseValue(line, "/DisabledFramework:", out value))
                        {
                            disabledFrameworks.Add(value);
                        }
                        else
                        {
                            // Chooses the message format. For "/Foo:bar" the colon is at index 4,
                            // so only "/Foo:" is reported; for "/Q:x" (index 2) or a line with no
                            // colon (-1), the whole line is reported.
                            var firstColonIndex = line.IndexOf(":", StringComparison.Ordinal);
                            if (firstColonIndex < 3)
                            {
                                Console.Error.WriteLine("Error: Invalid argument \"{0}\" in \"{1}\" ({2}).", line,
                                                        file,
                                                        lineNumber);
                            }
                            else
                            {
                                Console.Error.WriteLine("Error: Invalid argument name \"{0}\" in \"{1}\" ({2}).",
                                                        line.Substring(0, firstColonIndex + 1), file, lineNumber);
                            }

                            result = false;
                        }
                    }
                }

                // A file without `/X:` lines leaves the list from an earlier file in place; a file
                // that has them replaces that list instead of merging with it.
                if (inputProjects.Count > 0)
                    buildClient.Projects = inputProjects.ToArray();
                if (inputAddIns.Count > 0)
                    buildClient.AddIns = inputAddIns.ToArray();
            }

            return result;
        }

        /// <summary>
        /// `Path.GetDirectoryName` returns null once the root is reached, which ends the walk.
        /// Every existing file is pushed, nearest first.
        /// </summary>
        static Stack<string> FindConfigurationFiles(string projectDirectory)
        {
            var configFilePaths = new Stack<string>();
            for (var directory = projectDirectory; directory != null; directory = Path.GetDirectoryName(directory))
            {
                var configFile = Path.Combine(directory, ConfigFileName);
                if (File.Exists(configFile))
                {
                    configFilePaths.Push(configFile);
                }
            }

            return configFilePaths;
        }

        /// <summary>
        /// Returns false only when the argument lacks this switch. A relative value is joined to
        /// the config file's directory, e.g. "/M:out/m.xml" in /repo becomes /repo/out/m.xml.
        /// </summary>
        static bool TryParsePath(string currentDirectory, string argument, string name, out string path)
        {
            if (!ConfigHelper.TryParseValue(argument, name, out path))
            {
                path = null;
                return false;
            }

            if (!Path.IsPathRooted(path))
                path = Path.Combine(currentDirectory, path);

            return true;
        }

        /// <summary>
        /// Returns false only when the line is not a `/Host:` switch; an invalid value is still
        /// reported as consumed so the caller does not report it a second time.
        /// </summary>
        static bool TryParseHost(string file, int lineNumber, string argument, ref bool isFileValid, out Client.HostKind host)
        {
            string text;
            if (!ConfigHelper.TryParseValue(argument, "/Host:", out text))
            {
                host = Client.HostKind.Default;
                return false;
            }

            host = Client.HostKindParser.Parse(text);
            if (host == Client.HostKind.Invalid)
            {
                Console.Error.WriteLine(
                    "Error: Parameter /Host: in \"{0}\" ({1}) has invalid value \"{2}\". Expected \"Native\", \"Managed\", or \"PipeServer\".",
                    file,
                    lineNumber, text);
                isFileValid = false;
            }

            return true;
        }

        /// <summary>
        /// Returns true for any `/P:` line, even a malformed one, so the caller's chain stops
        /// there; a malformed line yields null name and value.
        /// </summary>
        static bool TryParseProperty(string currentDirectory, string file, int lineNumber, string argument, ref bool isFileValid, out string propertyName,
            out string propertyValue)
        {
            string value;
            if (!ConfigHelper.TryParseValue(argument, "/P:", out value))
            {
                propertyName = null;
                propertyValue = null;
                return false;
            }

            // Splitting into at most two parts keeps later '=' characters in the value: "/P:A=b=c"
            // gives name "A" and value "b=c".
            var parts = value.Split(new[] { '=' }, 2);

            if (parts.Length != 2)
            {
                Console.Error.WriteLine(
                    "Error: Parameter /P: in \"{0}\" ({1}) has invalid value \"{2}\". Expected <Property Name>=<Property Value>.",
                    file, lineNumber, value);
                isFileValid = false;
                propertyName = null;
                propertyValue = null;
                return true;
            }
            propertyName = parts[0];
            propertyValue = parts[1];

            var lowerPropertyName = propertyName.ToLowerInvariant();
            // The property name is compared case-insensitively, so "SearchPath" and "searchpath"
            // are both resolved against the config file's directory when not rooted.
            if (lowerPropertyName == "searchpath" && !Path.IsPathRooted(propertyValue))
            {
                propertyValue = Path.Combine(currentDirectory, propertyValue);
            }

            return true;
        }
    }
}
