/*
 * Recognizes a file in a NuGet package from its slash-separated path relative to the package root,
 * and describes an accepted file as a managed lib image, a runtime-specific managed image or a
 * runtime-specific native image. TryCreate walks the path segments to choose the kind, runtime
 * identifier and framework folder, checks the extension of the file on disk, and reads versions
 * through the two private readers. A layout it does not recognize yields false and a null image.
 */
using NuGet.Frameworks;
using System;
using System.Diagnostics;
using System.Reflection;

namespace PostSharp.MSBuild.NetCore
{
    internal class TargetDependencyImage
    {
        public string Path { get; }
        public TargetDependencyImageKind Kind { get; }
        public Version? FileVersion { get; }
        public Version? AssemblyVersion { get; }
        public NuGetFramework? TargetFramework { get; }
        public string? RuntimeIdentifier { get; }

        public TargetDependencyImage(
            string path,
            TargetDependencyImageKind kind,
            Version? fileVersion,
            Version? assemblyVersion,
            NuGetFramework? targetFramework,
            string? runtimeIdentifier)
        {
            this.Path = path;
            this.Kind = kind;
            this.FileVersion = fileVersion;
            this.AssemblyVersion = assemblyVersion;
            this.TargetFramework = targetFramework;
            this.RuntimeIdentifier = runtimeIdentifier;
        }

        /// <summary>
        /// relativePath supplies the layout and must use '/' separators, while localPath is the
        /// file actually read for its extension and versions. For example,
        /// "lib/netstandard2.0/Foo.dll" splits into three parts and becomes a Lib image for
        /// netstandard2.0.
        /// </summary>
        public static bool TryCreate( string localPath, string relativePath, out TargetDependencyImage? dependencyImage )
        {
            var parts = relativePath.Split( '/' );

            if ( StringComparer.OrdinalIgnoreCase.Equals( parts[0], "lib" ) )
            {
                // A path like "lib/Foo.dll" has only two parts and no framework folder, so it is
                // rejected.
                if ( parts.Length <= 2 )
                {
                    dependencyImage = null;

                    return false;
                }
                
                var extension = System.IO.Path.GetExtension(localPath);

                if ( !StringComparer.OrdinalIgnoreCase.Equals( extension, ".dll" ) )
                {
                    dependencyImage = null;
                    return false;
                }

                // A folder name that NuGet cannot map to a known framework parses as unsupported
                // and is rejected here.
                var framework = NuGetFramework.ParseFolder( parts[1] );

                if ( (framework == null) || framework.IsUnsupported )
                {
                    dependencyImage = null;

                    return false;
                }

                // In this branch a null assembly version is accepted; the runtimes lib branch
                // below rejects it.
                var fileVersion = GetFileVersion( localPath );
                var assemblyVersion = GetAssemblyVersion( localPath );

                dependencyImage = new TargetDependencyImage(
                    relativePath,
                    TargetDependencyImageKind.Lib,
                    fileVersion,
                    assemblyVersion,
                    framework,
                    null );

                return true;
            }
            else if ( StringComparer.OrdinalIgnoreCase.Equals( parts[0], "runtimes" ) )
            {
                // The runtimes layout is runtimes/{rid}/{kind}/..., so anything with three or
                // fewer parts has no file name below the kind folder.
                if ( parts.Length <= 3 )
                {
                    dependencyImage = null;
                    return false;
                }

                var runtimeIdentifier = parts[1];
                var kind = parts[2];

                if ( StringComparer.OrdinalIgnoreCase.Equals( kind, "lib" ) )
                {
                    var extension = System.IO.Path.GetExtension(localPath);

                    if ( !StringComparer.OrdinalIgnoreCase.Equals( extension, ".dll" ) )
                    {
                        dependencyImage = null;
                        return false;
                    }

                    // A managed runtime file needs a framework folder, as in
                    // "runtimes/win/lib/net46/Foo.dll" (five parts, framework at index 3).
                    if (parts.Length <= 4)
                    {
                        dependencyImage = null;
                        return false;
                    }

                    var framework = NuGetFramework.ParseFolder(parts[3]);

                    if ((framework == null) || framework.IsUnsupported)
                    {
                        dependencyImage = null;
                        return false;
                    }

                    var fileVersion = GetFileVersion(localPath);
                    var assemblyVersion = GetAssemblyVersion(localPath);

                    // A .dll whose metadata cannot be read as an assembly is not treated as a
                    // runtime lib.
                    if ( assemblyVersion == null )
                    {
                        dependencyImage = null;
                        return false;
                    }

                    dependencyImage = new TargetDependencyImage(
                        relativePath,
                        TargetDependencyImageKind.RuntimeLib,
                        fileVersion: fileVersion,
                        assemblyVersion: assemblyVersion,
                        targetFramework: framework,
                        runtimeIdentifier );

                    return true;
                }
                else if (StringComparer.OrdinalIgnoreCase.Equals(kind, "native"))
                {
                    var extension = System.IO.Path.GetExtension(localPath);

                    if (!StringComparer.OrdinalIgnoreCase.Equals(extension, ".dll") && 
                        !StringComparer.OrdinalIgnoreCase.Equals(extension, ".so") &&
                        !StringComparer.OrdinalIgnoreCase.Equals(extension, ".dylib"))
                    {
                        dependencyImage = null;
                        return false;
                    }

                    // A four-part path such as "runtimes/linux-x64/native/libfoo.so" sits directly
                    // under the native folder, so it has no framework.
                    if (parts.Length == 4)
                    {
                        var fileVersion = GetFileVersion(localPath);

                        dependencyImage = new TargetDependencyImage(
                            relativePath,
                            TargetDependencyImageKind.RuntimeNative,
                            fileVersion: fileVersion,
                            assemblyVersion: null,
                            targetFramework: null,
                            runtimeIdentifier);

                        return true;
                    }
                    else if (parts.Length == 5)
                    {
                        // For five parts, the folder at index 3 must parse to a supported
                        // framework for the file to be accepted. Deeper paths fall through to the
                        // rejection at the end.
                        var framework = NuGetFramework.ParseFolder(parts[3]);
                        var fileVersion = GetFileVersion(localPath);

                        if ((framework == null) || framework.IsUnsupported)
                        {
                            dependencyImage = null;
                            return false;
                        }

                        dependencyImage = new TargetDependencyImage(
                            relativePath,
                            TargetDependencyImageKind.RuntimeNative,
                            fileVersion: fileVersion,
                            assemblyVersion: null,
                            targetFramework: null,
                            runtimeIdentifier);

                        return true;
                    }
                }
            }
            
            // This is reached for first segments other than lib or runtimes, kinds other than lib
            // or native, and native paths with more than five parts.
            dependencyImage = null;
            return false;
        }

        private static Version? GetFileVersion( string path )
        {
            var fileInfo = FileVersionInfo.GetVersionInfo(path);

            return new Version(fileInfo.FileMajorPart, fileInfo.FileMinorPart, fileInfo.FileBuildPart, fileInfo.FilePrivatePart);
        }

        private static Version? GetAssemblyVersion( string path )
        {
            try
            {
                // This reads assembly metadata without loading the file. Native or unreadable
                // files throw, and the catch turns that into null.
                var assemblyName = AssemblyName.GetAssemblyName(path);

                return assemblyName?.Version;
            }
            catch
            {
                return null;
            }
        }
    }
}
