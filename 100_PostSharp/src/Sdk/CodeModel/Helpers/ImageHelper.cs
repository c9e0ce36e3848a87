/*
 * Reads an assembly's binding identity from its file by parsing the metadata tables directly,
 * rather than loading the assembly. Results are cached per file-name string in a static
 * dictionary. The first call for a path builds the identity from the first Assembly table row:
 * name, culture, version, public-key token and processor architecture. Later calls return the
 * stored name and public key. The single-output overload simply discards the public key.
 */
using System;
using System.Collections.Generic;
using PostSharp.Sdk.Binary;
using PostSharp.Hosting;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using System.Reflection;

namespace PostSharp.Sdk.CodeModel.Helpers
{
    public static class ImageHelper
    {
        /// <summary>
        /// Entries are never removed. A file that changes on disk after its first read keeps its
        /// old identity, and different spellings of the same path are parsed separately.
        /// </summary>
        private static readonly Dictionary<string, AssemblyBindingData> assemblyBindings = new Dictionary<string, AssemblyBindingData>();
        
        /// <summary>
        /// Gets the binding identity of an assembly, given its file name.
        /// </summary>
        /// <param name="fileName">The file name of a managed assembly.</param>
        /// <returns>The binding identity of the assembly.</returns>
        [Obfuscation( Exclude = true )]
        internal static IAssemblyName GetAssemblyBindingIdentity( string fileName )
        {
            byte[] publicKey;
            return GetAssemblyBindingIdentity( fileName, out publicKey );
        }

        /// <summary>
        /// Gets the binding identity of an assembly, given its file name.
        /// </summary>
        /// <param name="fileName">The file name of a managed assembly.</param>
        /// <param name="publicKey">Receives the raw public key of the assembly; null if the assembly is not strongly named.</param>
        /// <returns>The binding identity of the assembly.</returns>
        [Obfuscation( Exclude = true )]
        internal static IAssemblyName GetAssemblyBindingIdentity( string fileName, out byte[] publicKey )
        {
            AssemblyBindingData bindingData;
            IAssemblyName assemblyName;

            if ( !assemblyBindings.TryGetValue( fileName, out bindingData ) )
            {
                // The image is disposed when the block ends, including when the format check
                // throws.
                using ( FileImage fileImage = Platform.Current.GetFileImage( fileName ) )
                {
                    ImageLoader imageLoader = new ImageLoader( fileImage );
                    MetadataTables tables = MetadataTables.Load(imageLoader);

                    // A file with no Assembly row, such as a module without a manifest, is
                    // rejected. Nothing is cached, so a later call reads the file again.
                    if (tables.AssemblyTable.GetRowCount() == 0)
                        throw new BadImageFormatException(string.Format("File '{0}' is not a valid managed assembly.", fileName));

                    // ECMA-335 allows at most one row in the Assembly table, so row 0 is the
                    // assembly itself.
                    AssemblyInfo assemblyInfo = tables.AssemblyTable.GetRow(0);
                    string culture = tables.AssemblyCultureColumn.GetString(assemblyInfo);
                    string simpleName = tables.AssemblyNameColumn.GetString(assemblyInfo);
                    AssemblyAttributes attributes = (AssemblyAttributes)tables.AssemblyFlagsColumn.GetValue(assemblyInfo);
                    byte[] rawPublicKey = tables.AssemblyPublicKeyColumn.GetBlob(assemblyInfo);

                    byte[] publicKeyToken = AssemblyNameHelper.ComputeKeyToken(rawPublicKey);
                    Version version;
                    // A null token means the assembly is treated as not strongly named, and its
                    // metadata version is ignored in favour of 0.0.0.0.
                    if (publicKeyToken != null)
                    {
                        // The metadata version columns are 16-bit, hence the ushort casts.
                        version = new Version(
                            (ushort) tables.AssemblyMajorVersionColumn.GetValue(assemblyInfo),
                            (ushort) tables.AssemblyMinorVersionColumn.GetValue(assemblyInfo),
                            (ushort) tables.AssemblyBuildNumberColumn.GetValue(assemblyInfo),
                            (ushort) tables.AssemblyRevisionNumberColumn.GetValue(assemblyInfo));
                    }
                    else
                    {
                        // Unversioned assembly
                        version = new Version(0, 0, 0, 0);
                    }

                    // The architecture is derived from the PE kind, the target machine, the image
                    // flags, the assembly flags and the metadata version string together.
                    AssemblyProcessorArchitecture processorArchitecture =
                        ModuleDeclaration.GetProcessorArchitecture(
                            imageLoader.GetImage().Kind,
                            imageLoader.GetImage().TargetMachine,
                            imageLoader.GetImage().Attributes,
                            attributes,
                            imageLoader.GetImage().MetadataVersionString );


                    assemblyName = new StandaloneAssemblyName(
                        simpleName,
                        version,
                        culture,
                        publicKeyToken,
                        processorArchitecture );
                    // The public key comes from the image loader, separately from rawPublicKey,
                    // which is only used to compute the token.
                    publicKey = imageLoader.GetPublicKey();

                    // The entry is added only after every read has succeeded, so a failed parse
                    // leaves the cache unchanged.
                    assemblyBindings.Add( fileName, new AssemblyBindingData() { AssemblyName = assemblyName, PublicKey = publicKey } );

                }
            }
            else
            {
                assemblyName = bindingData.AssemblyName;
                publicKey = bindingData.PublicKey;
            }

            return assemblyName;
        }

        /// <summary>
        /// Pairs both outputs so that a cache hit restores the name and the public key together.
        /// </summary>
        private struct AssemblyBindingData
        {
            public IAssemblyName AssemblyName;
            public byte[] PublicKey;
        }
    }
}
