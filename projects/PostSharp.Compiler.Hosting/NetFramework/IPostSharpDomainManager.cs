using System;
using System.Runtime.InteropServices;

namespace PostSharp.Hosting
{
    /// <summary>
    /// What the native CLR host calls on its application-domain manager (<see cref="PostSharpDomainManager"/>): the
    /// assembly store's look-ups and its trace.
    /// </summary>
    [ComVisible( true )]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    public interface IPostSharpDomainManager
    {
        /// <summary>
        /// Writes the path of the assembly named <paramref name="assemblyName"/> into the host's buffer of 261
        /// characters; <c>false</c> when it is not found.
        /// </summary>
        unsafe bool FindAssembly( [MarshalAs( UnmanagedType.LPWStr )] string assemblyName, char* assemblyPath );

        /// <summary>
        /// Gives the address and size of the image of the assembly file <paramref name="path"/>, in memory that stays
        /// valid for the host.
        /// </summary>
        void OpenAssembly( [MarshalAs( UnmanagedType.LPWStr )] string path, out IntPtr address, out int size );

        void Trace( [MarshalAs( UnmanagedType.LPWStr )] string message );
    }
}
