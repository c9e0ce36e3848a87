using System.IO;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// An assembly's strong name key. The key persists the file name and the container name.
    /// The key is always loaded from file name. 
    /// </summary>
    internal class StrongNameKey
    {
        private byte[] bytes;

        private readonly string fileName;
        private readonly string containerName;

        /// <summary>
        /// Initializes a new key.
        /// </summary>
        /// <param name="fileName">File name, or <b>null</b>. Note that the actual
        /// key can be loaded from a container even if there is a file name. However, the 
        /// file name is remembered even if the key is loaded from a container.</param>
        /// <param name="containerName">Container name, or <b>null</b>.</param>
        public StrongNameKey(string fileName, string containerName)
        {
            this.fileName = fileName;
            this.containerName = containerName;
        }

        /// <summary>
        /// Gets the strong key file name, or <b>null</b>.
        /// </summary>
        public string FileName
        {
            get { return this.fileName; }
        }

        /// <summary>
        /// Gets the strong name container name, or <b>null</b>.
        /// </summary>
        public string ContainerName
        {
            get { return this.containerName; }
        }

        /// <summary>
        /// Gets the binary representation of the strong name key. This key is always
        /// loaded from a file, if there is a file name.
        /// </summary>
        public byte[] Bytes
        {
            get
            {
                // With no file name there is nothing to read, whatever the container name holds.
                if ( this.fileName == null )
                    return null;
                if ( this.bytes != null )
                    return this.bytes;
                // File.ReadAllBytes throws if the file is missing. Because the result is cached,
                // later changes to the file are not seen.
                this.bytes = File.ReadAllBytes( this.fileName );
                return this.bytes;
            }
        }
            
        /// <summary>
        /// Creates a new <see cref="StrongNameKey"/> from a file name.
        /// </summary>
        /// <param name="file">File name.</param>
        /// <returns>A new <see cref="StrongNameKey"/>.</returns>
        public static StrongNameKey FromFile( string file )
        {
            // A null file name gives a null key rather than an empty one.
            if ( file == null )
                return null;

            return new StrongNameKey( file, null );
        }

        /// <summary>
        /// Creates a new <see cref="StrongNameKey"/> from a container name.
        /// </summary>
        /// <param name="container">Container name.</param>
        /// <returns>A new <see cref="StrongNameKey"/></returns>
        public static StrongNameKey FromContainer( string container )
        {
            // A null container name gives a null key rather than an empty one.
            if ( container == null )
                return null;

            return new StrongNameKey( null, container );
        }
    }
}
