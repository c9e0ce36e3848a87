/*
 * Declares a managed view of the runtime's strong-name COM interface, so code can call strong-name
 * hashing, key management, signing and verification directly. The interface is imported as
 * IUnknown-based, so each method maps to a native vtable slot in declaration order. Members must
 * therefore keep exactly this order and count, because adding, removing or reordering one would
 * call the wrong native function. Every method returns the native HRESULT as an int, so callers
 * must check that value themselves, since no exception is thrown on failure.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace PostSharp.Platform.NetFramework
{
    /// <summary>
    /// A ComImport interface has no managed implementation: an instance must come from native code
    /// and be cast to this type. Suppressing unmanaged-code security skips the permission stack
    /// walk on each call.
    /// </summary>
    [ComImport]
    [Guid( "9FD93CCF-3280-4391-B3A9-96E1CDE77C8D" )]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    [SuppressUnmanagedCodeSecurity]
    [Obfuscation( Exclude = true, ApplyToMembers = true )]
    internal interface IClrStrongName
    {
        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int GetHashFromAssemblyFile( [MarshalAs( UnmanagedType.LPWStr )] string pszFilePath, uint* piHashAlg, byte* pbHash, uint cchHash, out uint pchHash );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int GetHashFromAssemblyFileW( [MarshalAs( UnmanagedType.LPWStr )] string pwzFilePath, uint* piHashAlg, byte* pbHash, uint cchHash, out uint pchHash );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int GetHashFromBlob( byte* pbBlob, uint cchBlob, uint* piHashAlg, byte* pbHash, uint cchHash, out uint pchHash );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int GetHashFromFile( [MarshalAs( UnmanagedType.LPWStr )] string pszFilePath, uint* piHashAlg, byte* pbHash, uint cchHash, out uint pchHash );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int GetHashFromFileW( [MarshalAs( UnmanagedType.LPWStr )] string pwzFilePath, uint* piHashAlg, byte* pbHash, uint cchHash, out uint pchHash );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int GetHashFromHandle( nint hFile, uint* piHashAlg, byte* pbHash, uint cchHash, out uint pchHash );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        int StrongNameCompareAssemblies( [MarshalAs( UnmanagedType.LPWStr )] string pwzAssembly1, [MarshalAs( UnmanagedType.LPWStr )] string pwzAssembly2, out uint pdwResult );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int StrongNameFreeBuffer( byte* pbMemory );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int StrongNameGetBlob( [MarshalAs( UnmanagedType.LPWStr )] string pwzFilePath, byte* pbBlob, uint* pcbBlob );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int StrongNameGetBlobFromImage( byte* pbBase, uint dwLength, byte* pbBlob, uint* pcbBlob );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int StrongNameGetPublicKey( [MarshalAs( UnmanagedType.LPWStr )] string pwzKeyContainer, byte* pbKeyBlob, uint cbKeyBlob, out byte* ppbPublicKeyBlob, out uint pcbPublicKeyBlob );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        int StrongNameHashSize( uint ulHashAlg, out uint pcbSize );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        int StrongNameKeyDelete( [MarshalAs( UnmanagedType.LPWStr )] string pwzKeyContainer );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int StrongNameKeyGen( [MarshalAs( UnmanagedType.LPWStr )] string pwzKeyContainer, uint dwFlags, out byte* ppbKeyBlob, out uint pcbKeyBlob );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int StrongNameKeyGenEx( [MarshalAs( UnmanagedType.LPWStr )] string pwzKeyContainer, uint dwFlags, uint dwKeySize, out byte* ppbKeyBlob, out uint pcbKeyBlob );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int StrongNameKeyInstall( [MarshalAs( UnmanagedType.LPWStr )] string pwzKeyContainer, byte* pbKeyBlob, uint cbKeyBlob );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int StrongNameSignatureGeneration( [MarshalAs( UnmanagedType.LPWStr )] string pwzFilePath, [MarshalAs( UnmanagedType.LPWStr )] string pwzKeyContainer, byte* pbKeyBlob, uint cbKeyBlob, out byte* ppbSignatureBlob, out uint pcbSignatureBlob );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int StrongNameSignatureGenerationEx( [MarshalAs( UnmanagedType.LPWStr )] string wszFilePath, [MarshalAs( UnmanagedType.LPWStr )] string wszKeyContainer, byte* pbKeyBlob, uint cbKeyBlob, out byte* ppbSignatureBlob, out uint pcbSignatureBlob, uint dwFlags );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int StrongNameSignatureSize( byte* pbPublicKeyBlob, uint cbPublicKeyBlob, out uint pcbSize );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        int StrongNameSignatureVerification( [MarshalAs( UnmanagedType.LPWStr )] string pwzFilePath, uint dwInFlags, out uint pdwOutFlags );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        int StrongNameSignatureVerificationEx( [MarshalAs( UnmanagedType.LPWStr )] string pwzFilePath, bool fForceVerification, out bool pfWasVerified );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int StrongNameSignatureVerificationFromImage( byte* pbBase, uint dwLength, uint dwInFlags, out uint pdwOutFlags );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int StrongNameTokenFromAssembly( [MarshalAs( UnmanagedType.LPWStr )] string pwzFilePath, out byte* ppbStrongNameToken, out uint pcbStrongNameToken );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int StrongNameTokenFromAssemblyEx( [MarshalAs( UnmanagedType.LPWStr )] string pwzFilePath, out byte* ppbStrongNameToken, out uint pcbStrongNameToken, out byte* ppbPublicKeyBlob, out uint pcbPublicKeyBlob );

        [MethodImpl( MethodImplOptions.PreserveSig )]
        unsafe int StrongNameTokenFromPublicKey( byte* pbPublicKeyBlob, uint cbPublicKeyBlob, out byte* ppbStrongNameToken, out uint pcbStrongNameToken );
    }
}
