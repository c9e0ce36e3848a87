namespace PostSharp.AddIn.PostObfuscation
{
    /// <summary>
    /// An interface that need to be implemented to provide support for a given type of obfuscator.
    /// </summary>
    public interface IObfuscator
    {
        /// <summary>
        /// Creates the <see cref="ObfuscationMap"/> based on the information given within the map file.
        /// </summary>
        ObfuscationMap CreateMap();
    }
}
