using System.Runtime.InteropServices;
using System.Text;

namespace PostSharp.Hosting
{
    /// <summary>
    /// The native CLR host (<c>postsharp-*-srv.exe</c>, <c>…-native.exe</c>, Windows programs that no part holds) as its
    /// application-domain manager (<see cref="PostSharpDomainManager"/>) calls it: binding policy and file redirections
    /// of the assembly store it serves to the runtime.
    /// </summary>
    [ComVisible( true )]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    public interface IPostSharpUnmanagedHost
    {
        /// <summary>
        /// Applies the binding policy to the identity in <paramref name="assemblyIdentity"/>, written back in place;
        /// <paramref name="length"/> is the buffer size on entry and the length of the result (0: no redirection) on
        /// return. Returns <c>false</c> when the buffer is too small (<paramref name="length"/> then gives the size).
        /// </summary>
        bool ApplyBindingPolicy( [MarshalAs( UnmanagedType.LPWStr )] StringBuilder assemblyIdentity, ref int length );

        void RedirectFile( [MarshalAs( UnmanagedType.LPWStr )] string originalPath, [MarshalAs( UnmanagedType.LPWStr )] string newPath );

        void ClearFileRedirections();

        bool GetAssemblyBindingIdentity( int appDomainId, [MarshalAs( UnmanagedType.LPWStr )] string assemblyFile,
                                         [MarshalAs( UnmanagedType.LPWStr )] StringBuilder identity, ref int length );
    }
}
