namespace PostSharp.Platform
{
    /// <summary>
    /// Downloads a resource from the web.
    /// </summary>
    public interface IWebClientService : ISystemService
    {
        string DownloadString( string address );
    }
}
