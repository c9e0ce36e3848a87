/// <summary>
/// Supplies a shared ExceptionHelper instance; CreateResourceManager builds a manager over the
/// PostSharp.Laos.Weaver.Exceptions resources of this assembly.
/// </summary>
internal class WeaverExceptionHelper : PostSharp.Sdk.Utilities.ExceptionHelper
{
    private static System.Resources.ResourceManager CreateResourceManager()
    {
        return new System.Resources.ResourceManager( "PostSharp.Laos.Weaver.Exceptions", typeof( WeaverExceptionHelper ).Assembly );
    }

    public static readonly PostSharp.Sdk.Utilities.ExceptionHelper Instance = new WeaverExceptionHelper();
}
