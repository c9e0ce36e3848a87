/*
 * Exposes one shared ExceptionHelper for the aspect weaver. Its messages come from the named
 * resource set embedded in this class's assembly.
 */
using System.Resources;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectWeaver
{
    internal class AspectExceptionHelper : ExceptionHelper
    {
        public static readonly ExceptionHelper Instance = new AspectExceptionHelper();

        private AspectExceptionHelper()
            : base(() => new ResourceManager("PostSharp.Laos.Weaver.Exceptions", typeof (AspectExceptionHelper).Assembly))
        {
        }
    }
}
