namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Strategy used for <see cref="Reader.ReadModule()"/>.
    /// </summary>
    public enum ReadModuleStrategy
    {
        /// <summary>
        /// Reads all the image and then disposes the file, using <see cref="CommonPEReader.Open(string)"/>,
        /// </summary>
        FromMemoryImage = 0,

        /// <summary>
        /// Reads elements on demand from disk, using <see cref="CommonPEReader.OpenRead(string)"/>.
        /// The caller must dispose the returned <see cref="ModuleDeclaration"/> or call
        /// <see cref="CommonPEReader.Dispose()"/> on <see cref="Reader.Reader"/> when done.
        /// </summary>
        FromDisk = 1,
    }
}
