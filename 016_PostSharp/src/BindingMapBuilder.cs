/*
 * Generates binding map files for a project: assembly map files for the frameworks that the target
 * framework's descriptor lists as targets, and type map files that relate the target framework to
 * the native one. GenerateBindingMaps reads the installed frameworks XML and builds lazily
 * evaluated FrameworkDescriptor objects, shared through a dictionary keyed by framework name. It
 * then runs BuildAssemblyMap and BuildTypeMap. Each build checks a stamp file, takes a mutex keyed
 * on the stamp path, checks again, writes its files and writes the stamp last. Failures are
 * reported through CoreMessageSource and then raised as BuildAbortedException, which
 * GenerateBindingMaps catches to end the run quietly. Assembly metadata is read through a
 * PostSharp Domain to index which assemblies define or export each type name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;

/// <summary>
/// The only instance state is the once-only verbose flag and the diagnostic writer. All file and
/// map work starts from GenerateBindingMaps.
/// </summary>
internal class BindingMapBuilder
{
    /// <summary>
    /// PrintVerbose sets this flag, so the PS0220 notice is written at most once per builder
    /// instance, even when several maps are rebuilt.
    /// </summary>
    private bool _verbose;
    /// <summary>
    /// Per-assembly summaries and warnings are written here. Because the writer wraps Stream.Null,
    /// that text is discarded, and only CoreMessageSource messages reach the user.
    /// </summary>
    private readonly TextWriter TextWriter = new StreamWriter(Stream.Null);

    /// <summary>
    /// Thrown by helpers only after they have reported their own message. It unwinds to the empty
    /// catch in GenerateBindingMaps, so nothing is reported twice.
    /// </summary>
    private class BuildAbortedException : Exception
    {
    }

    /// <summary>
    /// Gets the root directory in which binding maps are saved.
    /// </summary>
    private static string GetRedirectorDirectory(Project project)
        => Path.Combine(project.Evaluate("{$ProgramDataDirectory}"), "BindingMaps",
            $"v{1.ToString(CultureInfo.InvariantCulture)}");

    /// <summary>
    /// Gets the directory in which the binding maps of the target framework are saved.
    /// </summary>
    public static string GetTargetFrameworkDirectory(Project project)
        => Path.Combine(GetRedirectorDirectory(project), project.Evaluate("{$TargetFrameworkMoniker}"));

    /// <summary>
    /// Gets the directory in which the binding maps of the target framework on the native framework are saved.
    /// </summary>
    public static string GetNativeFrameworkDirectory(Project project)
        => Path.Combine(GetRedirectorDirectory(project), project.Evaluate("{$TargetFrameworkMoniker}"),
            project.Evaluate("{$NativeFrameworkMoniker}"));

    /// <summary>
    /// Reads framework definitions, builds the shared descriptors, and runs the assembly map build
    /// before the type map build. Each build has its own stamp, so one can be skipped while the
    /// other still runs.
    /// </summary>
    public void GenerateBindingMaps(Project project)
    {
        try
        {
            // An empty property value produces warning PS0227 and no maps at all. This is a plain
            // return, not an abort.
            string installedFrameworksFile = project.Evaluate("{$InstalledFrameworksFilePath}");

            if (string.IsNullOrEmpty(installedFrameworksFile))
            {
                CoreMessageSource.Instance.Write(MessageLocation.Unknown, SeverityType.Warning, "PS0227");
                return;
            }

            // A path that names no existing file is reported as fatal PS0228. The method then
            // returns without throwing.
            if (!File.Exists(installedFrameworksFile))
            {
                CoreMessageSource.Instance.Write(MessageLocation.Unknown, SeverityType.Fatal, "PS0228", installedFrameworksFile);
                return;
            }

            // Only the root's direct "Framework" children are read, and frameworks that
            // FrameworkCompatibility does not support are dropped. If two elements parse to the
            // same FrameworkName, ToDictionary throws.
            XElement installedFrameworksDoc = XElement.Parse(File.ReadAllText(installedFrameworksFile));
            var installedFrameworks = installedFrameworksDoc.Elements("Framework")
                .Select(e => new {element = e, name = FrameworkParser.ParseFrameworkName(e)})
                .Where(x => FrameworkCompatibility.IsSupportedFramework(x.name))
                .Select(x => new {x.element, x.name})
                .ToDictionary(x => x.name, x => x.element);

            // The target moniker picks the definition used on the assembly side. The native
            // moniker picks the framework whose assemblies are scanned for the type maps.
            FrameworkName assemblyFramework = FrameworkMonikerExtensions.ParseFrameworkMoniker(project.Evaluate("{$TargetFrameworkMoniker}"));
            FrameworkName typeFramework = FrameworkMonikerExtensions.ParseFrameworkMoniker(project.Evaluate("{$NativeFrameworkMoniker}"));

            string assemblyMapDirectory = GetTargetFrameworkDirectory(project);
            // The stamp file for assembly maps sits inside the output directory itself, as
            // "<target dir>/.AssemblyMaps".
            string assemblyMapDir = Path.Combine(assemblyMapDirectory, ".AssemblyMaps");

            // Type maps go one level deeper, under the native moniker, so each target and native
            // pair gets its own output folder and stamp.
            string typeMapDirectory = GetNativeFrameworkDirectory(project);
            string typeMapDir = Path.Combine(typeMapDirectory, ".TypeMaps");

            // Holds one lazy descriptor per installed framework, with no "GAC" entry and no
            // dependency lists. Nothing is parsed until Value is read. ParseBindingMap looks names
            // up here first, so each framework is parsed at most once.
            Dictionary<FrameworkName, Lazy<FrameworkDescriptor>> bindingsMaps = installedFrameworks.ToDictionary(
                x => x.Key,
                x => new Lazy<FrameworkDescriptor>(() => ParseFrameworkDescriptor(project, x.Value, false)));

            // The target framework must appear among the supported installed frameworks. Otherwise
            // PS0219 is reported as fatal and the run is aborted.
            if (!installedFrameworks.TryGetValue(assemblyFramework, out var assemblyBindingsMapsDefinition))
            {
                CoreMessageSource.Instance.Write(MessageLocation.Unknown, SeverityType.Fatal, "PS0219", assemblyFramework);
                throw new BuildAbortedException();
            }

            // The assembly-side descriptor also carries forward and backward dependency lists. It
            // is built separately and is not stored in bindingsMaps.
            Lazy<FrameworkDescriptor> assemblyBindingsMap = CreateRedirectorSources(project, assemblyBindingsMapsDefinition,
                installedFrameworks, bindingsMaps);
            Lazy<FrameworkDescriptor> typeBindingsMap;

            // If the native framework has no definition, the fallback descriptor's only directory
            // is "GAC". This sends WriteTypeMap down its path that loads assemblies by name from
            // GetGacAssemblyNames.
            if (!installedFrameworks.TryGetValue(typeFramework, out var typeBindingsMapsDefinition))
            {
                typeBindingsMap = new Lazy<FrameworkDescriptor>(() => new FrameworkDescriptor(typeFramework, new[] {"GAC"},
                    null, null, Enumerable.Empty<Lazy<FrameworkDescriptor>>(), Enumerable.Empty<Lazy<FrameworkDescriptor>>()));
            }
            else
            {
                // When bindingsMaps already holds an entry for this framework name,
                // ParseBindingMap returns that shared entry rather than building a new one.
                typeBindingsMap = ParseBindingMap(project, typeBindingsMapsDefinition, bindingsMaps, true);
            }

            // Lazy descriptors are forced only inside these calls, and only after a stamp check
            // has found the maps out of date.
            BuildAssemblyMap(assemblyMapDirectory, assemblyMapDir, assemblyBindingsMap, bindingsMaps);
            BuildTypeMap(typeMapDirectory, typeMapDir, assemblyBindingsMap, typeBindingsMap);
        }
        catch (BuildAbortedException)
        {
        }
    }

    /// <summary>
    /// Writes the PS0220 info message the first time a rebuild actually starts. Later calls do
    /// nothing.
    /// </summary>
    private void PrintVerbose()
    {
        if (!this._verbose)
        {
            this._verbose = true;
            CoreMessageSource.Instance.Write(MessageLocation.Unknown, SeverityType.Info, "PS0220");
        }
    }

    /// <summary>
    /// Directory.CreateDirectory also succeeds when the directory already exists. Any failure is
    /// reported as PS0223 with the path and then aborts the build.
    /// </summary>
    private static void TryCreateDirectory(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
        }
        catch (Exception ex)
        {
            CoreMessageSource.Instance.Write((MessageLocation) null, SeverityType.Error, "PS0223", ex, path, ex.Message);
            throw new BuildAbortedException();
        }
    }

    /// <summary>
    /// Opening the file is the only step guarded here. A failure to open is reported as fatal
    /// PS0224 and aborts the build, while exceptions thrown by fileWriteAction propagate unchanged.
    /// </summary>
    private static void WriteFile(string path, Action<TextWriter> fileWriteAction)
    {
        TextWriter writer;

        try
        {
            writer = new StreamWriter(path);
        }
        catch (Exception ex)
        {
            CoreMessageSource.Instance.Write(MessageLocation.Unknown, SeverityType.Fatal, "PS0224", path, ex.Message);
            throw new BuildAbortedException();
        }

        // The using block disposes the writer even when fileWriteAction throws, so the file handle
        // is released before the abort unwinds.
        using (writer)
        {
            fileWriteAction(writer);
        }
    }

    /// <summary>
    /// Returns true if the text in the given file is the same as the given <paramref name="text"/>.
    /// </summary>
    private static bool EnsureFileIsNotEmpty(string path, string text)
    {
        // Returns true only when the file exists and its whole text equals text exactly. A missing
        // file returns false at once, without a retry. Each read exception waits 1000 ms, reports
        // PS0225 and tries again. After five failed attempts, PS0226 is reported and the build is
        // aborted.
        const int retryCount = 5;
        for (var retry = 0; retry < retryCount; retry++)
        {
            try
            {
                return File.Exists(path) && File.ReadAllText(path) == text;
            }
            catch (Exception ex)
            {
                if (retry != retryCount)
                {
                    Thread.Sleep(1000);
                }

                CoreMessageSource.Instance.Write(MessageLocation.Unknown, SeverityType.Fatal, "PS0225", path, ex.Message, 1000);
            }
        }

        CoreMessageSource.Instance.Write(MessageLocation.Unknown, SeverityType.Fatal, "PS0226", retryCount, path);
        throw new BuildAbortedException();
    }

    /// <summary>
    /// Used to write stamp files. Any write failure becomes fatal PS0224 and aborts the build.
    /// </summary>
    private static void TryWriteFile(string path, string fileContents)
    {
        try
        {
            File.WriteAllText(path, fileContents);
        }
        catch (Exception ex)
        {
            CoreMessageSource.Instance.Write(MessageLocation.Unknown, SeverityType.Fatal, "PS0224", path, ex.Message);
            throw new BuildAbortedException();
        }
    }

    /// <summary>
    /// Rebuilds assembly maps only when the stamp text differs from the sorted list of all
    /// installed framework names. Concurrent builders are serialized on a mutex derived from the
    /// stamp's full path.
    /// </summary>
    private void BuildAssemblyMap(string outputDirectory, string requiredKeyLocation, Lazy<FrameworkDescriptor> sourceSource, Dictionary<FrameworkName, Lazy<FrameworkDescriptor>> targetSources)
    {
        // The expected stamp text covers every key of targetSources. For example, installed
        // frameworks B and A give "A;B;".
        string requiredKeyFile = BuildString(targetSources.Keys.ToArray());

        // This fast path needs no mutex. A matching stamp means an earlier run has already
        // finished.
        if (EnsureFileIsNotEmpty(requiredKeyLocation, requiredKeyFile))
        {
            return;
        }

        Mutex mutex = null;

        try
        {
            // The full path lets relative and absolute spellings of the same stamp share one
            // mutex. The null-conditional calls mean that if CreateMutex returns null, the build
            // runs unlocked.
            mutex = new ErrorLogger().CreateMutex(new object[] {Path.GetFullPath(requiredKeyLocation)});
            mutex?.WaitOne();

            // This second check, made after acquiring the mutex, skips work that another process
            // finished while this one waited.
            if (EnsureFileIsNotEmpty(requiredKeyLocation, requiredKeyFile))
            {
                return;
            }

            this.PrintVerbose();

            TryCreateDirectory(outputDirectory);

            // This forces the assembly-side descriptor. Its map targets decide which frameworks
            // receive files.
            FrameworkDescriptorList targets = sourceSource.Value.GetAssemblyMapTargets().Value;

            FrameworkName[] allFrameworks = targets.Select(x => x.Value.GetFrameworkName()).ToArray();

            // Frameworks already listed in an existing stamp are skipped. For example, stamp
            // "A;B;" with targets A, B and C writes only C.
            FrameworkName[] missingFrameworks = GetMissingFrameworks(requiredKeyLocation, allFrameworks);

            // Every target name must be a key of targetSources, or the indexer throws
            // KeyNotFoundException.
            WriteAssemblyMap(outputDirectory, sourceSource, missingFrameworks.Select(x => targetSources[x]).ToArray());

            // The stamp is written only after all map files, so an aborted build leaves the old
            // stamp and the next run tries again.
            TryWriteFile(requiredKeyLocation, requiredKeyFile);
        }
        finally
        {
            // The mutex is released even when a helper throws BuildAbortedException.
            mutex?.ReleaseMutex();
        }
    }

    /// <summary>
    /// Sorting the monikers makes the text independent of dictionary order, so equal sets of
    /// frameworks always give equal stamp text.
    /// </summary>
    private static string BuildString(FrameworkName[] frameworks)
    {
        var sb = new StringBuilder();
        foreach (var framework in frameworks.Select(x => FrameworkMonikerExtensions.ToMonikerString(x)).OrderBy(x => x))
        {
            sb.Append(framework);
            sb.Append(';');
        }

        return sb.ToString();
    }

    /// <summary>
    /// Without a stamp file, every framework counts as missing. Otherwise the frameworks the stamp
    /// already names are removed.
    /// </summary>
    private static FrameworkName[] GetMissingFrameworks(string path, FrameworkName[] frameworks)
    {
        if (!File.Exists(path))
        {
            return frameworks;
        }

        return frameworks.Except(ParseFrameworkList(File.ReadAllText(path))).ToArray();
    }

    /// <summary>
    /// Splits on ';', which is the inverse of BuildString's layout, and parses each piece back into
    /// a FrameworkName.
    /// </summary>
    private static FrameworkName[] ParseFrameworkList(string text)
    {
        return text.Split(';').Select(x => FrameworkMonikerExtensions.ParseFrameworkMoniker(x)).ToArray();
    }

    /// <summary>
    /// Each target descriptor is passed as the overload's sourceFramework, and the shared source as
    /// its targetFramework. Per-target files are therefore named after each target, and the
    /// source's assemblies are the ones indexed.
    /// </summary>
    private void WriteAssemblyMap(string outputDir, Lazy<FrameworkDescriptor> sourceFramework, Lazy<FrameworkDescriptor>[] targetFrameworks)
    {
        foreach (var targetFramework in targetFrameworks)
        {
            this.WriteAssemblyMap(outputDir, targetFramework.Value, sourceFramework.Value);
        }
    }

    /// <summary>
    /// Uses the same stamp, mutex and re-check pattern as BuildAssemblyMap. Here the stamp text is
    /// constant, so any existing stamp with that text counts as done, whatever the installed
    /// frameworks are.
    /// </summary>
    private void BuildTypeMap(string outputDirectory, string requiredKeyLocation, Lazy<FrameworkDescriptor> assemblyBindingsMap, Lazy<FrameworkDescriptor> typeBindingsMap)
    {
        if (EnsureFileIsNotEmpty(requiredKeyLocation, ""))
        {
            return;
        }

        Mutex mutex = null;

        try
        {
            mutex = new ErrorLogger().CreateMutex(new object[] {Path.GetFullPath(requiredKeyLocation)});
            mutex?.WaitOne();

            if (EnsureFileIsNotEmpty(requiredKeyLocation, ""))
            {
                return;
            }

            TryCreateDirectory(outputDirectory);
            // All type map files are written before the stamp. An abort partway through leaves no
            // stamp, and the whole type map is rebuilt next time.
            this.WriteTypeMap(outputDirectory, assemblyBindingsMap, typeBindingsMap);

            TryWriteFile(requiredKeyLocation, "");
        }
        finally
        {
            mutex?.ReleaseMutex();
        }
    }

    /// <summary>
    /// Forces both lazy descriptors, then delegates to the overload that does the scanning.
    /// </summary>
    private void WriteTypeMap(string outputDirectory, Lazy<FrameworkDescriptor> assemblyFramework, Lazy<FrameworkDescriptor> typesFramework)
    {
        this.WriteTypeMap(outputDirectory, assemblyFramework.Value, typesFramework.Value);
    }

    /// <summary>
    /// Builds the assembly-side descriptor for xe. Its dependency lists name other installed
    /// frameworks that FrameworkCompatibility reports as forward or backward redirect partners.
    /// </summary>
    private static Lazy<FrameworkDescriptor> CreateRedirectorSources(Project project, XElement xe, IDictionary<FrameworkName, XElement> definitions, IDictionary<FrameworkName, Lazy<FrameworkDescriptor>> bindingsMaps)
    {
        FrameworkName name = FrameworkParser.ParseFrameworkName(xe);
        TargetFrameworkBase platform = FrameworkCompatibility.FindFramework(name.Identifier);
        // Directories, profile directory and additional directories are read now, at call time.
        // Only construction of the descriptor is deferred by the Lazy.
        string[] directories = platform.EnumerateReferenceDirectories(project, xe).ToArray();
        string profileDirectory = platform.ReadProfileDirectory(xe);
        string[] additionalDirectories = platform.EnumerateAdditionalDirectories(project).ToArray();

        // Forward dependencies are the frameworks that can redirect into this one. The query is
        // deferred, so its predicate runs each time the sequence is enumerated.
        IEnumerable<FrameworkName> dependencies =
            from pair in definitions
            let otherName = pair.Key
            let otherElement = pair.Value
            let otherPlatform = FrameworkCompatibility.FindFramework(otherName.Identifier)
            where FrameworkCompatibility.TryGetForwardRedirect(otherPlatform, otherElement, platform, xe)
            select otherName;

        // Backward dependencies reverse the roles: this framework is the one that redirects into
        // each listed framework.
        IEnumerable<FrameworkName> nativeDependencies =
            from pair in definitions
            let otherName = pair.Key
            let otherElement = pair.Value
            let otherPlatform = FrameworkCompatibility.FindFramework(otherName.Identifier)
            where FrameworkCompatibility.TryGetBackwardRedirect(platform, xe, otherPlatform, otherElement)
            select otherName;

        // Each dependency name becomes a lazy descriptor through ParseBindingMap. Entries already
        // in bindingsMaps are therefore shared and not parsed again.
        return new Lazy<FrameworkDescriptor>(() => new FrameworkDescriptor(name,
            directories,
            additionalDirectories,
            profileDirectory,
            dependencies.Select(x => ParseBindingMap(project, definitions[x], bindingsMaps, false)),
            nativeDependencies.Select(x => ParseBindingMap(project, definitions[x], bindingsMaps, false))));
    }

    /// <summary>
    /// Returns the cached lazy descriptor for xe's framework name, or creates and caches one. The
    /// gac flag only affects a name seen here for the first time.
    /// </summary>
    private static Lazy<FrameworkDescriptor> ParseBindingMap(Project project, XElement xe, IDictionary<FrameworkName, Lazy<FrameworkDescriptor>> bindingsMaps, bool gac = false)
    {
        FrameworkName name = FrameworkParser.ParseFrameworkName(xe);

        if (!bindingsMaps.TryGetValue(name, out var bindingsMap))
        {
            bindingsMaps[name] = bindingsMap = new Lazy<FrameworkDescriptor>(() => ParseFrameworkDescriptor(project, xe, gac));
        }

        return bindingsMap;
    }

    /// <summary>
    /// Builds a plain descriptor with empty dependency lists. It does not touch the file system
    /// beyond what the platform's directory enumeration does.
    /// </summary>
    private static FrameworkDescriptor ParseFrameworkDescriptor(Project project, XElement xe, bool gac = false)
    {
        FrameworkName name = FrameworkParser.ParseFrameworkName(xe);
        TargetFrameworkBase platform = FrameworkCompatibility.FindFramework(name.Identifier);

        // "GAC" is a pseudo-directory, not a path. It is placed first because WriteTypeMap tests
        // only the first entry to decide whether to treat the descriptor as GAC-backed.
        string[] directories = (gac ? new[] {"GAC"} : Enumerable.Empty<string>()).Concat(platform.EnumerateReferenceDirectories(project, xe)).ToArray();
        string profileDirectory = platform.ReadProfileDirectory(xe);
        string[] additionalDirectories = platform.EnumerateAdditionalDirectories(project).ToArray();

        return new FrameworkDescriptor(name, directories, additionalDirectories, profileDirectory,
            Enumerable.Empty<Lazy<FrameworkDescriptor>>(), Enumerable.Empty<Lazy<FrameworkDescriptor>>());
    }

    /// <summary>
    /// A descriptor with a profile directory gets one redirect profile per profile subdirectory.
    /// Any other descriptor is mapped as one directory set to another.
    /// </summary>
    private void WriteAssemblyMap(string outputDirectory, FrameworkDescriptor sourceFramework, FrameworkDescriptor targetFramework)
    {
        if (sourceFramework.GetProfileDirectory() != null)
        {
            this.WriteProfileAssemblyMap(outputDirectory, sourceFramework, targetFramework);
        }
        else
        {
            this.WriteDirectoryToDirectoryAssemblyMap(outputDirectory, sourceFramework, targetFramework);
        }
    }

    /// <summary>
    /// Indexes every type in sourceFramework, then walks targetFramework's assemblies. Each public
    /// or PostSharp type name defined in exactly one indexed source assembly goes into a
    /// per-assembly ".TypeMap" file, and names found in several source assemblies are counted as
    /// warnings.
    /// </summary>
    private void WriteTypeMap(string outputDirectory, FrameworkDescriptor sourceFramework, FrameworkDescriptor targetFramework)
    {
        // Only the defined-type index is used here. Exported types and the module table from this
        // call are discarded.
        ReadTypeAssemblyMap(sourceFramework, out var typeToAssemblyMapping, out _, out _);

        int typeCount = 0;
        var domain = new Domain(ReflectionLoadOptions.None);
        // isGac means the first directory is the "GAC" pseudo-entry. isGacOnly means it is the
        // only entry, for example in the fallback descriptor built for an uninstalled native
        // framework.
        bool isGac = targetFramework.GetDirectories().FirstOrDefault() == "GAC";
        bool isGacOnly = targetFramework.GetDirectories().Length == 1 && isGac;

        // The locator is given the directories only when none of them is the "GAC" pseudo-entry at
        // the front.
        if (!isGac)
        {
            domain.AssemblyLocator.AddDirectories(targetFramework.GetDirectories());
        }

        foreach (string directory in targetFramework.GetDirectories())
        {
            // With real directories also present, the "GAC" entry is skipped and only those
            // directories are scanned.
            if (!isGacOnly && directory == "GAC")
            {
                continue;
            }

            // A missing directory reports PS0221 and ends the whole type map, including the
            // remaining directories.
            if (!isGacOnly && !Directory.Exists(directory))
            {
                CoreMessageSource.Instance.Write(MessageLocation.Unknown, SeverityType.Error, "PS0221", sourceFramework.GetFrameworkName(), directory);
                return;
            }

            IEnumerable<string> assemblyFiles;
            // Real directories are scanned in sorted file order. In GAC-only mode, the fixed name
            // list is resolved instead of files.
            if (!isGacOnly)
            {
                assemblyFiles = Directory.GetFiles(directory, "*.dll").OrderBy(x => x);
            }
            else
            {
                assemblyFiles = GetGacAssemblyNames();
            }

            foreach (string assemblyFile in assemblyFiles)
            {
                // The ShouldMapAssembly name filter applies only to files. Names from the GAC list
                // are never filtered.
                if (!isGacOnly && !ShouldMapAssembly(assemblyFile))
                {
                    continue;
                }

                ModuleDeclaration assembly;

                try
                {
                    if (!isGacOnly)
                    {
                        // Metadata-only lazy loading reads type tables without loading the
                        // assembly for execution.
                        assembly = domain.LoadAssembly(assemblyFile, LoadAssemblyOptions.LazyLoading | LoadAssemblyOptions.MetadataOnly).ManifestModule;
                    }
                    else
                    {
                        assembly = domain.GetAssembly(AssemblyNameWrapper.GetWrapper(assemblyFile), BindingOptions.Default, AssemblyLoadContext.ReflectionOnly).ManifestModule;
                    }
                }
                catch (BadImageFormatException)
                {
                    continue;
                }
                catch (AssemblyLoadException)
                {
                    if (!isGacOnly)
                    {
                        throw;
                    }

                    continue;
                }

                if (assembly == null)
                {
                    continue;
                }

                string assemblyName = assembly.AssemblyManifest.GetFullName();
                var typeMap = new Dictionary<string, string>();

                // The union removes duplicates, so a name both defined and exported by the
                // assembly is counted once.
                foreach (string typeName in assembly.Types.Where(t => TypeDefExtensions.IsPublicOrPostSharp(t)).Select(t => t.Name)
                    .Union(assembly.AssemblyManifest.ExportedTypes.Select(t => t.Name)))
                {
                    // Counts distinct defining source assemblies. For example, a name defined in A
                    // and B gives 2 and is only warned about, and a count of zero adds nothing.
                    int assemblyCount = typeToAssemblyMapping[typeName].Distinct().Count();

                    if (assemblyCount > 1)
                    {
                        typeCount++;
                        this.TextWriter.WriteLine("#   *** type {0}, {1} defined in {2} assemblies: {3}",
                            typeName, assemblyName, assemblyCount, string.Join("; ", typeToAssemblyMapping[typeName]));
                    }
                    else if (assemblyCount == 1)
                    {
                        typeMap.Add(typeName, typeToAssemblyMapping[typeName].First());
                    }
                }

                // Assemblies with no uniquely mapped type produce no file.
                if (typeMap.Count > 0)
                {
                    // A failure to create the directory creates message PS0223 and ends the whole
                    // type map. It does not abort the build.
                    if (!Directory.Exists(outputDirectory))
                    {
                        try
                        {
                            Directory.CreateDirectory(outputDirectory);
                        }
                        catch (Exception ex)
                        {
                            CoreMessageSource.Instance.CreateMessage((MessageLocation) null, SeverityType.Error, "PS0223", ex, ex.Message, outputDirectory);
                            return;
                        }
                    }

                    // The output name is the assembly's file name without extension. For example,
                    // ".../System.Core.dll" becomes "System.Core.TypeMap".
                    string outputPath = Path.Combine(outputDirectory,
                        Path.GetFileNameWithoutExtension(Path.GetFileName(assembly.FileName)) + ".TypeMap");

                    WriteFile(outputPath, writer => this.WriteTypeMapFile(writer, assemblyName, typeMap, outputPath));
                }
            }
        }

        this.TextWriter.WriteLine("{0} -> {1}, {2} warnings.", sourceFramework.GetFrameworkName(), targetFramework.GetFrameworkName(), typeCount);
    }

    private void WriteTypeMapFile(TextWriter writer, string assemblyName, Dictionary<string, string> typeMap, string outputPath)
    {
        writer.WriteLine("SourceAssembly " + assemblyName);

        var emittedTypeCount = 0;

        foreach (var targetAssemblyName in typeMap.Values.Distinct())
        {
            // Aliases use the short assembly name, which the TypeMap lines below refer to.
            writer.WriteLine("Let {0} := {1}", new AssemblyName(targetAssemblyName).Name, targetAssemblyName);
        }

        foreach (var importedType in typeMap.OrderBy(x => x.Key))
        {
            var targetAssembly = new AssemblyName(importedType.Value);
            writer.WriteLine("TypeMap {0} -> {1}", importedType.Key, targetAssembly.Name);
            emittedTypeCount++;
        }

        // The per-file count goes only to the discarded diagnostic writer.
        this.TextWriter.WriteLine("{0}: {1} types", outputPath, emittedTypeCount);
    }

    /// <summary>
    /// Writes targetFramework's own assembly map, then one redirect profile for each subdirectory
    /// of sourceFramework's profile directory. All profiles add their redirect candidates to one
    /// shared collection, which feeds the reverse map.
    /// </summary>
    private void WriteProfileAssemblyMap(string outputDirectory, FrameworkDescriptor sourceFramework, FrameworkDescriptor targetFramework)
    {
        // Keyed by source assembly full name. Each value pairs a candidate target assembly with
        // the number of the source assembly's types that candidate lacks.
        var typeAssemblyMapping = new MultiDictionary<string, Tuple<string, int>>();

        ReadTypeAssemblyMap(targetFramework, out var typeToAssemblyMapping, out var exportedTypeToAssemblyMapping, out var assemblies);

        WriteAssemblyMapFile(outputDirectory, targetFramework, assemblies);

        // Each immediate subdirectory is one profile. Its files are resolved together with the
        // source's additional directories.
        foreach (string profileDirectory in Directory.GetDirectories(sourceFramework.GetProfileDirectory()))
        {
            // For example, moniker "X" and subdirectory "Client" give the profile name "X,Client".
            string profileName = FrameworkMonikerExtensions.ToMonikerString(sourceFramework.GetFrameworkName()) + "," + Path.GetFileName(profileDirectory);

            IEnumerable<string> directories = new[] {profileDirectory};

            if (sourceFramework.GetAdditionalDirectories() != null)
            {
                directories = directories.Union(sourceFramework.GetAdditionalDirectories());
            }

            this.WriteRedirectProfile(profileName, directories, targetFramework, assemblies,
                exportedTypeToAssemblyMapping, typeToAssemblyMapping, typeAssemblyMapping);
        }

        // The reverse map file is named after sourceFramework, while WriteAssemblyMapFile names
        // its file after targetFramework. When both names are equal, the files would share a path,
        // so the reverse map is skipped.
        if (sourceFramework.GetFrameworkName() != targetFramework.GetFrameworkName())
        {
            this.ReverseWriteAssemblyMap(outputDirectory, sourceFramework, targetFramework, typeAssemblyMapping);
        }
    }

    /// <summary>
    /// Same flow as the profile version, but the source's directories form a single redirect
    /// profile named after its moniker.
    /// </summary>
    private void WriteDirectoryToDirectoryAssemblyMap(string outputDirectory, FrameworkDescriptor sourceFramework, FrameworkDescriptor targetFramework)
    {
        var typeAssemblyMapping = new MultiDictionary<string, Tuple<string, int>>();

        ReadTypeAssemblyMap(targetFramework, out var typeToAssemblyMapping, out var exportedTypeToAssemblyMapping, out var assemblies);

        WriteAssemblyMapFile(outputDirectory, targetFramework, assemblies);

        this.WriteRedirectProfile(
            FrameworkMonikerExtensions.ToMonikerString(sourceFramework.GetFrameworkName()),
            sourceFramework.GetDirectories(),
            targetFramework,
            assemblies,
            exportedTypeToAssemblyMapping,
            typeToAssemblyMapping,
            typeAssemblyMapping);

        if (sourceFramework.GetFrameworkName() != targetFramework.GetFrameworkName())
        {
            this.ReverseWriteAssemblyMap(outputDirectory, sourceFramework, targetFramework, typeAssemblyMapping);
        }
    }

    /// <summary>
    /// Writes "&lt;moniker&gt;.AssemblyMap" in outputDirectory, listing every indexed assembly of
    /// the framework.
    /// </summary>
    private static void WriteAssemblyMapFile(string outputDirectory, FrameworkDescriptor framework, Dictionary<string, ModuleDeclaration> assemblies)
    {
        string assemblyMapFilePath = Path.Combine(outputDirectory, FrameworkMonikerExtensions.ToMonikerString(framework.GetFrameworkName()) + ".AssemblyMap");

        WriteFile(assemblyMapFilePath, writer => WriteAssemblyMapLines(writer, framework, assemblies));
    }

    /// <summary>
    /// Each line maps an assembly name to its binding identity. Modules whose names start with
    /// "PostSharp", ignoring case, are left out.
    /// </summary>
    private static void WriteAssemblyMapLines(TextWriter writer, FrameworkDescriptor framework, Dictionary<string, ModuleDeclaration> assemblies)
    {
        writer.WriteLine("# {0} ", framework);
        foreach (var assembly in assemblies.Values)
        {
            if (!assembly.Name.StartsWith("PostSharp",
                StringComparison.OrdinalIgnoreCase))
            {
                writer.WriteLine("AssemblyMap " + assembly.AssemblyManifest.Name + " -> " + assembly.AssemblyManifest.GetBindingIdentity());
            }
        }
    }

    /// <summary>
    /// When no source assembly got a candidate, no reverse file is written and any existing file of
    /// that name is left untouched.
    /// </summary>
    private void ReverseWriteAssemblyMap(string outputDirectory, FrameworkDescriptor sourceFramework, FrameworkDescriptor targetFramework, MultiDictionary<string, Tuple<string, int>> typeAssemblyMapping)
    {
        if (typeAssemblyMapping.Count == 0)
        {
            return;
        }

        string redirectFilePath = Path.Combine(outputDirectory, FrameworkMonikerExtensions.ToMonikerString(sourceFramework.GetFrameworkName()) + ".AssemblyMap");

        WriteFile(redirectFilePath, writer => this.WriteRedirectLines(writer, sourceFramework, targetFramework, typeAssemblyMapping));
    }

    /// <summary>
    /// For each source assembly, in sorted order, picks one target assembly and writes an
    /// "AssemblyMap source -&gt; target" line.
    /// </summary>
    private void WriteRedirectLines(TextWriter writer, FrameworkDescriptor sourceFramework, FrameworkDescriptor targetFramework, MultiDictionary<string, Tuple<string, int>> typeAssemblyMapping)
    {
        writer.WriteLine("# {0} -> {1}", sourceFramework, targetFramework);

        foreach (string assemblyName in typeAssemblyMapping.Keys.OrderBy(x => x))
        {
            // Candidates are grouped by target assembly, and their missing-type counts are summed
            // across profiles. For example, (T,2) and (T,1) become (T,3).
            IList<Tuple<string, int>> candidates = typeAssemblyMapping[assemblyName]
                .GroupBy(x => x.Item1)
                .Select(g => new Tuple<string, int>(g.First().Item1, g.Sum(x => x.Item2)))
                .ToList();

            Tuple<string, int> bestCandidate;

            if (candidates.Count == 1)
            {
                bestCandidate = candidates[0];
            }
            else
            {
                // Among several candidates, an exact short-name match wins.
                bestCandidate = candidates.SingleOrDefault(x => new AssemblyName(x.Item1).Name == new AssemblyName(assemblyName).Name);

                if (bestCandidate == null)
                {
                    // Failing that, the candidate whose short name is the longest prefix of the
                    // source's short name wins. For example, source "System.Data.Linq" with
                    // candidates "System" and "System.Data" picks "System.Data".
                    bestCandidate = candidates
                        .Where(x => new AssemblyName(assemblyName).Name.StartsWith(new AssemblyName(x.Item1).Name))
                        .OrderByDescending(x => new AssemblyName(x.Item1).Name.Length)
                        .FirstOrDefault();

                    // No prefix match leaves the source unmapped, and only the discarded
                    // diagnostic writer records the ambiguity.
                    if (bestCandidate == null)
                    {
                        this.TextWriter.WriteLine("{0} maps to many assemblies: {1}", assemblyName,
                            string.Join("; ", candidates.Select(x => string.Format("{0} ({1})", x.Item1, x.Item2))));
                    }
                }
            }

            // Identity mappings are not written, nor are source names starting with "PostSharp".
            if (bestCandidate != null && assemblyName != bestCandidate.Item1 && !assemblyName.StartsWith("PostSharp"))
            {
                writer.WriteLine("AssemblyMap {0} -> {1}", assemblyName, bestCandidate.Item1);
            }
        }
    }

    /// <summary>
    /// Loads every eligible DLL in the framework's directories. The outputs map each
    /// public-or-PostSharp type name and each exported type name to the full names of the
    /// assemblies holding it, and map each full name to its module.
    /// </summary>
    private static void ReadTypeAssemblyMap(FrameworkDescriptor sourceFramework, out MultiDictionary<string, string> typeToAssemblyMapping, out MultiDictionary<string, string> exportedTypeToAssemblyMapping, out Dictionary<string, ModuleDeclaration> recordToAssemblyMapping)
    {
        typeToAssemblyMapping = new MultiDictionary<string, string>();
        exportedTypeToAssemblyMapping = new MultiDictionary<string, string>();
        recordToAssemblyMapping = new Dictionary<string, ModuleDeclaration>();

        var domain = new Domain(ReflectionLoadOptions.None);
        foreach (string assemblyName in sourceFramework.GetDirectories())
        {
            // A missing directory reports PS0221 and stops the scan of later directories. Whatever
            // was indexed so far is still returned.
            if (!Directory.Exists(assemblyName))
            {
                CoreMessageSource.Instance.Write(
                    MessageLocation.Unknown, SeverityType.Error, "PS0221", sourceFramework.GetFrameworkName(),
                    assemblyName);
                break;
            }

            // Files are scanned in sorted order, so when two files share a full name, the first in
            // that order is the one indexed.
            foreach (string assemblyFile in Directory.GetFiles(assemblyName, "*.dll").OrderBy(x => x))
            {
                if (!ShouldMapAssembly(assemblyFile))
                    continue;

                ModuleDeclaration assembly;
                try
                {
                    assembly = domain.LoadAssembly(assemblyFile,
                        LoadAssemblyOptions.LazyLoading | LoadAssemblyOptions.MetadataOnly).ManifestModule;
                }
                catch (BadImageFormatException)
                {
                    continue;
                }

                if (assembly == null) continue;

                string assemblyFullName = assembly.Assembly.GetFullName();

                // A full name already seen is skipped entirely, so its types are not recorded
                // twice. Every assembly named in the two type maps is therefore a key of
                // recordToAssemblyMapping.
                if (!recordToAssemblyMapping.ContainsKey(assemblyFullName))
                {
                    recordToAssemblyMapping.Add(assemblyFullName, assembly);

                    foreach (TypeDefDeclaration type in assembly.Types)
                    {
                        if (TypeDefExtensions.IsPublicOrPostSharp(type))
                        {
                            typeToAssemblyMapping.Add(type.Name, assemblyFullName);
                        }
                    }

                    foreach (ExportedTypeDeclaration exportedType in assembly.AssemblyManifest.ExportedTypes)
                    {
                        exportedTypeToAssemblyMapping.Add(exportedType.Name, assemblyFullName);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Decides by lowercased file name alone. For example, "PostSharp.Sdk.dll" becomes
    /// "postsharp.sdk" and is excluded.
    /// </summary>
    private static bool ShouldMapAssembly(string assemblyFile)
    {
        string name = Path.GetFileNameWithoutExtension(assemblyFile).ToLowerInvariant();

        if (name.StartsWith("microsoft.build"))
        {
            return false;
        }

        if (name.StartsWith("postsharp"))
        {
            return false;
        }

        // These five file names are excluded by exact match, after the prefix checks above.
        switch (name)
        {
            case "presentationframework.aero":
            case "presentationframework.aero2":
            case "presentationframework.luna":
            case "presentationframework.royale":
            case "presentationframework.classic":
                return false;
        }

        return true;
    }

    /// <summary>
    /// Writes "&lt;frameworkName&gt;-&lt;target&gt;.redirect" into a folder under the user's temp
    /// path. The writer also fills typeAssemblyMapping as a side effect.
    /// </summary>
    private void WriteRedirectProfile(string frameworkName, IEnumerable<string> directories, FrameworkDescriptor targetFramework, Dictionary<string, ModuleDeclaration> assemblies, MultiDictionary<string, string> exportedTypeToAssemblyMapping, MultiDictionary<string, string> typeToAssemblyMapping, MultiDictionary<string, Tuple<string, int>> typeAssemblyMapping)
    {
        var redirectorDirectory = Path.Combine(Path.GetTempPath(), "PostSharp 3.0 Profiles");

        // If the folder cannot be created, message PS0223 is created and the profile is skipped.
        // No redirect file is written and typeAssemblyMapping gains nothing from it.
        if (!Directory.Exists(redirectorDirectory))
        {
            try
            {
                Directory.CreateDirectory(redirectorDirectory);
            }
            catch (Exception ex)
            {
                CoreMessageSource.Instance.CreateMessage((MessageLocation) null, SeverityType.Error, "PS0223", ex, ex.Message, redirectorDirectory);
                return;
            }
        }

        var redirectFilePath = Path.Combine(redirectorDirectory,
            frameworkName + "-" + targetFramework + ".redirect");

        WriteFile(redirectFilePath, writer => this.WriteRedirectProfileLines(writer, frameworkName, directories, targetFramework,
            assemblies, exportedTypeToAssemblyMapping, typeToAssemblyMapping, typeAssemblyMapping));
    }

    /// <summary>
    /// For each assembly in directories, finds the indexed target assemblies that share its type
    /// names, then picks the one missing the fewest of its types. Unmappable assemblies and missing
    /// types are written as '#' comment lines.
    /// </summary>
    private void WriteRedirectProfileLines(TextWriter writer, string frameworkName, IEnumerable<string> directories, FrameworkDescriptor targetFramework, Dictionary<string, ModuleDeclaration> assemblies, MultiDictionary<string, string> exportedTypeToAssemblyMapping, MultiDictionary<string, string> typeToAssemblyMapping, MultiDictionary<string, Tuple<string, int>> typeAssemblyMapping)
    {
        writer.WriteLine("# {0} -> {1}", frameworkName, targetFramework);

        var domain = new Domain(ReflectionLoadOptions.None);
        int typeCount = 0;

        foreach (string directory in directories)
        {
            // The "GAC" pseudo-entry has no files to scan here.
            if (directory == "GAC")
            {
                continue;
            }

            // A missing directory reports PS0221 and stops this profile, leaving the file with
            // only what was written so far.
            if (!Directory.Exists(directory))
            {
                CoreMessageSource.Instance.Write(MessageLocation.Unknown, SeverityType.Error, "PS0221", frameworkName, directory);
                return;
            }

            foreach (string assemblyFile in Directory.GetFiles(directory, "*.dll").OrderBy(x => x))
            {
                ModuleDeclaration assembly;
                try
                {
                    // This load has no MetadataOnly flag, unlike the loads in ReadTypeAssemblyMap
                    // and WriteTypeMap.
                    assembly = domain.LoadAssembly(assemblyFile, LoadAssemblyOptions.LazyLoading).ManifestModule;
                }
                catch (BadImageFormatException)
                {
                    continue;
                }

                // Assemblies with no public or PostSharp type are skipped, even if they export
                // types.
                if (assembly == null || !assembly.Types.Any(t => TypeDefExtensions.IsPublicOrPostSharp(t)))
                {
                    continue;
                }

                string assemblyFullName = assembly.Assembly.GetFullName();

                // The keys are candidate target assembly full names. Values start as null and are
                // filled with missing-type lists below.
                var sourceIndex = new Dictionary<string, List<string>>();
                int selfTypeCount = 0;
                foreach (string typeName in assembly.Types.Where(t => TypeDefExtensions.IsPublicOrPostSharp(t)).Select(t => t.Name)
                    .Union(assembly.AssemblyManifest.ExportedTypes.Select(t => t.Name)))
                {
                    // selfTypeCount counts distinct defined and exported names, and it is the base
                    // for the half-missing rule below.
                    selfTypeCount++;

                    // A candidate is any indexed assembly that defines or exports at least one of
                    // this assembly's type names.
                    foreach (string typeSourceAssembly in typeToAssemblyMapping[typeName])
                    {
                        sourceIndex[typeSourceAssembly] = null;
                    }

                    foreach (string typeSourceAssembly in exportedTypeToAssemblyMapping[typeName])
                    {
                        sourceIndex[typeSourceAssembly] = null;
                    }
                }

                // No shared type name with any target assembly means there is no candidate, so a
                // comment line is written and the count of warnings grows.
                if (sourceIndex.Count == 0)
                {
                    typeCount++;
                    writer.WriteLine("# Cannot map {0}.", assemblyFullName);
                    continue;
                }

                // Find missing types in the opposite assembly.
                foreach (string sourceIndexKey in sourceIndex.Keys.ToArray())
                {
                    // The lookup always succeeds, because both type indexes only name assemblies
                    // that ReadTypeAssemblyMap stored in assemblies.
                    var targetSourceAssembly = assemblies[sourceIndexKey];

                    var missingTypeList = new List<string>();
                    // Only types this assembly defines are checked. A type is missing when the
                    // candidate neither defines nor exports that name.
                    foreach (TypeDefDeclaration type in assembly.Types)
                    {
                        if (TypeDefExtensions.IsPublicOrPostSharp(type) && targetSourceAssembly.Types.GetByName(type.Name) == null &&
                            targetSourceAssembly.AssemblyManifest.ExportedTypes.GetByName(type.Name) == null)
                        {
                            missingTypeList.Add(type.Name);
                        }
                    }

                    sourceIndex[sourceIndexKey] = missingTypeList;
                }

                // The candidate with the fewest missing types is chosen.
                var selectedSource = sourceIndex.OrderBy(x => x.Value.Count).First();

                // Source assembly name
                string bestAssemblyNames = selectedSource.Key;

                // More than half of the types missing, using integer division, rejects the
                // mapping. With 9 types the limit is 4, so 5 missing types rejects it and 4 is
                // accepted.
                if (selectedSource.Value.Count > (selfTypeCount / 2))
                {
                    typeCount++;
                    this.TextWriter.WriteLine("Cannot find mapping for {0}", assemblyFullName);
                }
                else
                {
                    // Emit assembly actual mapping
                    if (assemblyFullName != bestAssemblyNames)
                    {
                        // The line is written without a prefix keyword, so the redirect line is
                        // just "source -> target".
                        writer.WriteLine(
                            "{0} -> {1}",
                            assemblyFullName, bestAssemblyNames);
                    }

                    // Each missing type is counted as a warning and listed as a comment under its
                    // mapping.
                    if (selectedSource.Value.Count > 0)
                    {
                        foreach (string typeName in selectedSource.Value)
                        {
                            typeCount++;
                            writer.WriteLine("#   Missing type: {0}", typeName);
                        }
                    }

                    // Every candidate tied at the minimum is recorded for the reverse map, where
                    // WriteRedirectLines breaks the tie by name.
                    foreach (var mappedAssemblySource in sourceIndex.Where(x => x.Value.Count == selectedSource.Value.Count))
                    {
                        typeAssemblyMapping.Add(assemblyFullName,
                            new Tuple<string, int>(mappedAssemblySource.Key,
                                mappedAssemblySource.Value.Count));
                    }
                }
            }

            // This summary is written once per scanned directory, to the discarded diagnostic
            // writer.
            this.TextWriter.WriteLine("{0} -> {1}, {2} warnings", frameworkName, targetFramework, typeCount);
        }
    }

    /// <summary>
    /// A fixed list of full assembly names. WriteTypeMap resolves each through the Domain when the
    /// target descriptor's only directory is "GAC".
    /// </summary>
    private static string[] GetGacAssemblyNames()
    {
        return new[]
        {
            "Accessibility, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "CustomMarshalers, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "ISymWrapper, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "Microsoft.CSharp, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "Microsoft.JScript, Version=10.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "Microsoft.VisualBasic.Compatibility.Data, Version=10.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "Microsoft.VisualBasic.Compatibility, Version=10.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "Microsoft.VisualBasic, Version=10.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "Microsoft.VisualC, Version=10.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "Microsoft.VisualC.STLCLR, Version=2.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "mscorlib, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "PresentationBuildTasks, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "PresentationCore, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "PresentationFramework, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "ReachFramework, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "sysglobl, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Activities.Core.Presentation, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Activities, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Activities.DurableInstancing, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Activities.Presentation, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.AddIn.Contract, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.AddIn, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.ComponentModel.Composition, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.ComponentModel.DataAnnotations, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Configuration, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Configuration.Install, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Core, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Data.DataSetExtensions, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Data, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Data.Entity.Design, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Data.Entity, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Data.Linq, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Data.OracleClient, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Data.Services.Client, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Data.Services.Design, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Data.Services, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Data.SqlXml, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Deployment, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Design, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Device, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.DirectoryServices.AccountManagement, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.DirectoryServices, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.DirectoryServices.Protocols, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Drawing.Design, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Drawing, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.EnterpriseServices, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.IdentityModel, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.IdentityModel.Selectors, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.IO.Log, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Management, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Management.Instrumentation, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Messaging, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Net, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Numerics, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Printing, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Runtime.Caching, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Runtime.DurableInstancing, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Runtime.Remoting, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Runtime.Serialization, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Runtime.Serialization.Formatters.Soap, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Security, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.ServiceModel.Activation, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.ServiceModel.Activities, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.ServiceModel.Channels, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.ServiceModel.Discovery, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.ServiceModel, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.ServiceModel.Routing, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.ServiceModel.Web, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.ServiceProcess, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Speech, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Transactions, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Web.Abstractions, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Web.ApplicationServices, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Web.DataVisualization.Design, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Web.DataVisualization, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Web, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Web.DynamicData.Design, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Web.DynamicData, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Web.Entity.Design, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Web.Entity, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Web.Extensions.Design, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Web.Extensions, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Web.Mobile, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Web.RegularExpressions, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Web.Routing, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Web.Services, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Windows.Forms.DataVisualization.Design, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Windows.Forms.DataVisualization, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Windows.Forms, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Windows.Input.Manipulations, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Windows.Presentation, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Workflow.Activities, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Workflow.ComponentModel, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Workflow.Runtime, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.WorkflowServices, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Xaml, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Xml, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Xml.Linq, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "UIAutomationClient, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "UIAutomationClientsideProviders, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "UIAutomationProvider, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "UIAutomationTypes, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "WindowsBase, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "WindowsFormsIntegration, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "XamlBuildTask, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.Collections.Concurrent, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Collections, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.ComponentModel.Annotations, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.ComponentModel, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.ComponentModel.EventBasedAsync, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Diagnostics.Contracts, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Diagnostics.Debug, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Diagnostics.Tools, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Diagnostics.Tracing, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Dynamic.Runtime, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Globalization, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.IO, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Linq, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Linq.Expressions, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Linq.Parallel, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Linq.Queryable, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Net.NetworkInformation, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Net.Primitives, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Net.Requests, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.ObjectModel, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Reflection, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Reflection.Emit, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Reflection.Emit.ILGeneration, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Reflection.Emit.Lightweight, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Reflection.Extensions, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Reflection.Primitives, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Resources.ResourceManager, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Runtime, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Runtime.Extensions, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Runtime.InteropServices, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Runtime.InteropServices.WindowsRuntime, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Runtime.Numerics, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Runtime.Serialization.Json, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Runtime.Serialization.Primitives, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Runtime.Serialization.Xml, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Security.Principal, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.ServiceModel.Duplex, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.ServiceModel.Http, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.ServiceModel.NetTcp, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.ServiceModel.Primitives, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.ServiceModel.Security, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Text.Encoding, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Text.Encoding.Extensions, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Text.RegularExpressions, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Threading, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Threading.Tasks, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Threading.Tasks.Parallel, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Xml.ReaderWriter, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Xml.XDocument, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Xml.XmlSerializer, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "Microsoft.Activities.Build, Version=4.0.0.0, PublicKeyToken=31bf3856ad364e35",
            "System.ComponentModel.Composition.Registration, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.IdentityModel.Services, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.IO.Compression, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.IO.Compression.FileSystem, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Net.Http, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Net.Http.WebRequest, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Reflection.Context, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Windows.Controls.Ribbon, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Windows, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a",
            "System.Xml.Serialization, Version=4.0.0.0, PublicKeyToken=b77a5c561934e089",
            "System.Threading.Timer, Version=4.0.0.0, PublicKeyToken=b03f5f7f11d50a3a"
        };
    }
}
