/*
 * Turns an assembly file into an in-memory image that later stages can read, rewriting the file
 * first when needed. GetFileImage reads the file and classifies it from its PE header and path.
 * Images classified as Cpp or WinRT go through ClrImageLoaderCache, which either returns a stored
 * result or calls NormalizeFileImage to reload the assembly in a runtime-only domain and write it
 * again with PeWriter. Other images are returned as read, after WindowsRuntime flags are cleared
 * in their assembly reference rows when the file name allows it.
 */
using System;
using System.Reflection;
using System.IO;
using PostSharp.Reflection;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Platforms;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Binary;

[Obfuscation( Exclude = true, ApplyToMembers = true )]
internal class ClrImageLoader
{
    internal enum ImageKind
    {
        Default, Cpp, WinRT
    }

    private readonly ClrImageLoaderCache cache;
    private readonly Domain domain;
    /// <summary>
    /// Used only when NormalizeFileImage receives a null domain and must build a standalone one.
    /// </summary>
    private readonly PlatformInfo nativePlatformInfo;
  


    public ClrImageLoader( Project project )
    {
        this.domain = project.Domain;
        this.cache = new ClrImageLoaderCache();
        this.nativePlatformInfo = project.GetService<PlatformInfoFactory>( true ).GetNativePlatform();

      
    }

    /// <summary>
    /// Decides from the lowercased file name alone. Any name containing "windowsruntime" qualifies,
    /// then mscorlib, system and every system.* name are excluded, and everything else qualifies.
    /// So System.Runtime.WindowsRuntime.dll gives true, System.Core.dll gives false and MyLib.dll
    /// gives true.
    /// </summary>
    internal static bool IsAssemblyPatchingPossiblyNecessary( string path )
    {
        path = Path.GetFileNameWithoutExtension( path ).ToLowerInvariant();
        if ( path.IndexOf( "windowsruntime", StringComparison.Ordinal ) >= 0 )
        {
            return true;
        }

        return path != "mscorlib" && path != "system" && !path.StartsWith("system.", StringComparison.Ordinal);
    }

    /// <summary>
    /// A non-IL-only image is Cpp whatever its extension; an IL-only one is WinRT when its
    /// extension is .winmd in any letter case, otherwise Default.
    /// </summary>
    internal static ImageKind ClassifyImage(string path, bool isILOnly)
    {
        if (!isILOnly)
        {
            return ImageKind.Cpp;
        }

        if ( string.Equals(Path.GetExtension( path ), ".winmd", StringComparison.OrdinalIgnoreCase) )
        {
            return ImageKind.WinRT;
        }

        return ImageKind.Default;
    }

    private static LocalAllocFileImage ReadFileImage( string path )
    {
        return RetryFileOperation.Run( path, () => new LocalAllocFileImage( path), FileAccess.Read );
    }

    public LocalAllocFileImage GetFileImage( string path )
    {
        var fileImage = ReadFileImage( path );
        LocalAllocFileImage? normalizedFileImage = null;
        try
        {
            var peReader = PeReader.GetPeReader( fileImage );
            if ( peReader == null )
            {
                normalizedFileImage = fileImage;
                return normalizedFileImage;
            }

            // Read attributes from the header and determine what stubs are needed.
            var imageKind =
                ClassifyImage(path, (peReader.ImageProperties.Attributes & ImageAttributes.ILOnly) != 0);

            // The cache may hand back fileImage itself, for an empty cache record, or a new image.
            // The finally block disposes fileImage only in the second case, so the caller owns
            // whatever is returned.
            if (imageKind != ImageKind.Default)
            {
                this.cache.GetImage(path, fileImage, image => this.NormalizeFileImage(this.domain, path, peReader, imageKind), out normalizedFileImage, out var assemblyCachePath );
            }
            else if ( IsAssemblyPatchingPossiblyNecessary( path ) )
            {
                using (var tables = MetadataTables.GetInstance( peReader.MetadataReader ))
                {
                    // Clears only the WindowsRuntime bit of each assembly reference row, leaving
                    // the other flag bits as they were.
                    for ( int i = 0; i < tables.AssemblyRefTable.RowCount; i++ )
                    {
                        var mdRow = tables.AssemblyRefTable.GetRow( i );
                        var value = (AssemblyRefAttributes) tables.AssemblyRefFlagsColumn.GetValue( mdRow );
                        if ( ( value & AssemblyRefAttributes.WindowsRuntime ) != 0 )
                        {
                            value &= ~AssemblyRefAttributes.WindowsRuntime;
                            tables.AssemblyRefFlagsColumn.SetValue( mdRow, (int) value );
                        }
                    }
                }

                normalizedFileImage = fileImage;
            }
            else
            {
                normalizedFileImage = fileImage;
            }

            return normalizedFileImage;
        }
        finally
        {
            // When an exception escapes, normalizedFileImage may still be null, so the image read
            // here is disposed before the exception propagates.
            if (fileImage != null && !ReferenceEquals(fileImage, normalizedFileImage))
            {
                fileImage.Dispose();
            }
        }
    }

    private LocalAllocFileImage NormalizeFileImage(Domain domain, string path, PeReader peReader, ImageKind imageKind)
    {
        var bindingConfiguration = new BindingConfiguration();
        bindingConfiguration.ReferenceContext.AssemblyLocatorPolicies.Add(new GacAssemblyLocatorPolicy());

        var runtimeOnlyDomain = domain == null
            ? new Domain(this.nativePlatformInfo, null, bindingConfiguration)
            : Domain.CreateRuntimeOnlyDomain(domain);

        var assembly = runtimeOnlyDomain.LoadAssembly(path, peReader, imageKind == ImageKind.Cpp ? LoadAssemblyOptions.NativeMode : LoadAssemblyOptions.None);

        var manifestModule = assembly.ManifestModule;

        // An x86 manifest module gets Requires32Bits before writing, so the rewritten header
        // carries that requirement.
        if (manifestModule.ProcessorArchitecture == AssemblyProcessorArchitecture.X86)
        {
            manifestModule.ImageProperties.Attributes |= ImageAttributes.Requires32Bits;
        }

        // Tokens and RVAs are kept, the WinRT header is preserved only for WinRT images, and the
        // first argument is true only for Cpp images.
        var writerOptions = new PeWriterOptions(
            imageKind == ImageKind.Cpp,
            keepTokens: true,
            keepRvas: true,
            preserveExistingSecurityDeclarations: false,
            preserveExistingWindowsRuntimeHeader: imageKind == ImageKind.WinRT,
            keepWindowsRuntimeDirectoryEntry: false,
            keepDotNetDirectoryEntry: false,
            prependLoader: false);

        using var writer = new PeWriter(manifestModule, writerOptions, StrongNameOptions.None, null);

        var memoryPeFile = writer.WriteToLocalAllocFileImage();

        return memoryPeFile;
    }
}
