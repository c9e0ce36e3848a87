namespace PostSharp.Settings.Abstractions
{
    /// <summary>
    /// The product a settings program configures.
    /// </summary>
    public enum ProductCode
    {
        Sdk
    }
}
