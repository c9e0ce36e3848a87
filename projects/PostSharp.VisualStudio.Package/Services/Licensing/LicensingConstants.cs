namespace PostSharp.VisualStudio.Services.Licensing
{
    /// <summary>
    /// The messages with which the package's commands go through the licence review (034's package names them; in no
    /// part).
    /// </summary>
    public static class LicensingConstants
    {
        public const string AspectExplorerInvokedFromTopMenuMessage = "Tool window opened from the top menu";
    }
}
