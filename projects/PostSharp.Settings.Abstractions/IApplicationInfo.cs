namespace PostSharp.Settings.Abstractions
{
    /// <summary>
    /// The product the settings program configures: its version and code (given to the vendor's web links).
    /// </summary>
    public interface IApplicationInfo
    {
        string Version { get; }

        ProductCode ProductCode { get; }
    }
}
