/*
 * Declares a managed view of the runtime's native strong-name COM interface, so callers can hash
 * assemblies, manage key containers, and create, verify and tokenize strong-name signatures
 * through raw pointers. Each method passes its HRESULT back as an int, and callers check it
 * themselves. Some methods fill a buffer the caller supplies. Others hand back memory the runtime
 * allocated through an out byte* pointer, which is later released with StrongNameFreeBuffer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

#pragma warning disable 0108

namespace PostSharp.Hosting.DotNet
{
    /// <summary>
    /// The Guid must match the native interface ID. Because the interface derives from IUnknown,
    /// the declared methods fill vtable slots in the order written. Reordering, inserting or
    /// removing a member shifts every later slot, so calls would reach the wrong native function.
    /// SuppressUnmanagedCodeSecurity skips the unmanaged-code permission stack walk on each call.
    /// </summary>
    [ComImport, SuppressUnmanagedCodeSecurity, Guid("9FD93CCF-3280-4391-B3A9-96E1CDE77C8D"), InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
  internal interface IClrStrongName
  {
    /// <summary>
    /// The caller supplies pbHash with room for cchHash bytes. The number of bytes actually written
    /// comes back in pchHash. piHashAlg is passed by pointer so the native side can read and update
    /// the algorithm ID.
    /// </summary>
    [PreserveSig]
    [MethodImpl( MethodImplOptions.PreserveSig )]
    unsafe int GetHashFromAssemblyFile( [MarshalAs( UnmanagedType.LPWStr )] string pszFilePath, uint* piHashAlg, byte* pbHash, uint cchHash, out uint pchHash );
    
    [MethodImpl( MethodImplOptions.PreserveSig )]
    [PreserveSig()]
    unsafe int GetHashFromAssemblyFileW( [MarshalAs( UnmanagedType.LPWStr )] string pwzFilePath, uint* piHashAlg, byte* pbHash, uint cchHash, out uint pchHash );
    
    /// <summary>
    /// Hashes an in-memory blob of cchBlob bytes instead of reading a file, and uses the same
    /// in/out buffer rules as the file-based hash methods.
    /// </summary>
    [MethodImpl( MethodImplOptions.PreserveSig )]
    [PreserveSig()]
    unsafe int GetHashFromBlob( byte* pbBlob, uint cchBlob, uint* piHashAlg, byte* pbHash, uint cchHash, out uint pchHash );
    
    [PreserveSig]
    [MethodImpl( MethodImplOptions.PreserveSig )]
    unsafe int GetHashFromFile( [MarshalAs( UnmanagedType.LPWStr )] string pszFilePath, uint* piHashAlg, byte* pbHash, uint cchHash, out uint pchHash );
    
    [PreserveSig]
    [MethodImpl( MethodImplOptions.PreserveSig )]
    unsafe int GetHashFromFileW( [MarshalAs( UnmanagedType.LPWStr )] string pwzFilePath, uint* piHashAlg, byte* pbHash, uint cchHash, out uint pchHash );
    
    [MethodImpl( MethodImplOptions.PreserveSig )]
    [PreserveSig()]
    unsafe int GetHashFromHandle( IntPtr hFile, uint* piHashAlg, byte* pbHash, uint cchHash, out uint pchHash );
    
    /// <summary>
    /// The comparison outcome comes back in pdwResult, separate from the HRESULT, so both values
    /// must be checked.
    /// </summary>
    [MethodImpl( MethodImplOptions.PreserveSig )]
    [PreserveSig()]
    int StrongNameCompareAssemblies( [MarshalAs( UnmanagedType.LPWStr )] string pwzAssembly1, [MarshalAs( UnmanagedType.LPWStr )] string pwzAssembly2, out uint pdwResult );
    
    [PreserveSig]
    [MethodImpl( MethodImplOptions.PreserveSig )]
    unsafe int StrongNameFreeBuffer( byte* pbMemory );

    /// <summary>
    /// pcbBlob is an in/out pointer. It carries the buffer capacity in and the size the blob needs
    /// or used back out.
    /// </summary>
    [MethodImpl( MethodImplOptions.PreserveSig )]
    [PreserveSig()]
    unsafe int StrongNameGetBlob( [MarshalAs( UnmanagedType.LPWStr )] string pwzFilePath, byte* pbBlob, uint* pcbBlob );
    
    [PreserveSig]
    [MethodImpl( MethodImplOptions.PreserveSig )]
    unsafe int StrongNameGetBlobFromImage( byte* pbBase, uint dwLength, byte* pbBlob, uint* pcbBlob );
    
    /// <summary>
    /// The public key blob comes back as runtime-allocated memory through ppbPublicKeyBlob, and it
    /// is released with StrongNameFreeBuffer rather than any managed free.
    /// </summary>
    [PreserveSig]
    [MethodImpl( MethodImplOptions.PreserveSig )]
    unsafe int StrongNameGetPublicKey( [MarshalAs( UnmanagedType.LPWStr )] string pwzKeyContainer, byte* pbKeyBlob, uint cbKeyBlob, out byte* ppbPublicKeyBlob, out uint pcbPublicKeyBlob );
    
    /// <summary>
    /// Reports how many bytes a hash of the given algorithm occupies, which lets a caller size
    /// pbHash before calling a GetHashFrom method.
    /// </summary>
    [MethodImpl( MethodImplOptions.PreserveSig )]
    [PreserveSig()]
    int StrongNameHashSize( uint ulHashAlg, out uint pcbSize );

    [PreserveSig]
    [MethodImpl( MethodImplOptions.PreserveSig )]
    int StrongNameKeyDelete( [MarshalAs( UnmanagedType.LPWStr )] string pwzKeyContainer );
    
    /// <summary>
    /// The generated key blob is returned through runtime-owned memory and, like the other out
    /// byte* results, goes back through StrongNameFreeBuffer.
    /// </summary>
    [PreserveSig]
    [MethodImpl( MethodImplOptions.PreserveSig )]
    unsafe int StrongNameKeyGen( [MarshalAs( UnmanagedType.LPWStr )] string pwzKeyContainer, uint dwFlags, out byte* ppbKeyBlob, out uint pcbKeyBlob );
    
    [MethodImpl( MethodImplOptions.PreserveSig )]
    [PreserveSig()]
    unsafe int StrongNameKeyGenEx( [MarshalAs( UnmanagedType.LPWStr )] string pwzKeyContainer, uint dwFlags, uint dwKeySize, out byte* ppbKeyBlob, out uint pcbKeyBlob );
    
    [PreserveSig]
    [MethodImpl( MethodImplOptions.PreserveSig )]
    unsafe int StrongNameKeyInstall( [MarshalAs( UnmanagedType.LPWStr )] string pwzKeyContainer, byte* pbKeyBlob, uint cbKeyBlob );

    /// <summary>
    /// The signature blob and its size are returned through out parameters, and the blob memory is
    /// owned by the runtime until it is freed.
    /// </summary>
    [PreserveSig]
    [MethodImpl( MethodImplOptions.PreserveSig )]
    unsafe int StrongNameSignatureGeneration( [MarshalAs( UnmanagedType.LPWStr )] string pwzFilePath, [MarshalAs( UnmanagedType.LPWStr )] string pwzKeyContainer, byte* pbKeyBlob, uint cbKeyBlob, out byte* ppbSignatureBlob, out uint pcbSignatureBlob );
    
    [MethodImpl( MethodImplOptions.PreserveSig )]
    [PreserveSig()]
    unsafe int StrongNameSignatureGenerationEx( [MarshalAs( UnmanagedType.LPWStr )] string wszFilePath, [MarshalAs( UnmanagedType.LPWStr )] string wszKeyContainer, byte* pbKeyBlob, uint cbKeyBlob, out byte* ppbSignatureBlob, out uint pcbSignatureBlob, uint dwFlags );
    
    [PreserveSig]
    [MethodImpl( MethodImplOptions.PreserveSig )]
    unsafe int StrongNameSignatureSize( byte* pbPublicKeyBlob, uint cbPublicKeyBlob, out uint pcbSize );
    
    [PreserveSig]
    [MethodImpl( MethodImplOptions.PreserveSig )]
    int StrongNameSignatureVerification( [MarshalAs( UnmanagedType.LPWStr )] string pwzFilePath, uint dwInFlags, out uint pdwOutFlags );
    
    /// <summary>
    /// pfWasVerified is a raw bool pointer written by native code, separate from the HRESULT that
    /// reports whether the call itself succeeded.
    /// </summary>
    [PreserveSig]
    [MethodImpl( MethodImplOptions.PreserveSig )]
    unsafe int StrongNameSignatureVerificationEx( [MarshalAs( UnmanagedType.LPWStr )] string pwzFilePath, bool fForceVerification, bool* pfWasVerified );
    
    /// <summary>
    /// Verifies a signature from an image already mapped in memory, given its base address and
    /// dwLength bytes, rather than from a file path.
    /// </summary>
    [PreserveSig]
    [MethodImpl( MethodImplOptions.PreserveSig )]
    unsafe int StrongNameSignatureVerificationFromImage( byte* pbBase, uint dwLength, uint dwInFlags, out uint pdwOutFlags );
    
    [PreserveSig]
    [MethodImpl( MethodImplOptions.PreserveSig )]
    unsafe int StrongNameTokenFromAssembly( [MarshalAs( UnmanagedType.LPWStr )] string pwzFilePath, out byte* ppbStrongNameToken, out uint pcbStrongNameToken );
    
    /// <summary>
    /// Returns both the token and the public key blob as separate runtime allocations, and each
    /// must be freed on its own.
    /// </summary>
    [PreserveSig]
    [MethodImpl( MethodImplOptions.PreserveSig )]
    unsafe int StrongNameTokenFromAssemblyEx( [MarshalAs( UnmanagedType.LPWStr )] string pwzFilePath, out byte* ppbStrongNameToken, out uint pcbStrongNameToken, out byte* ppbPublicKeyBlob, out uint pcbPublicKeyBlob );
    
    /// <summary>
    /// The raw HRESULT is returned as the int rather than turned into an exception, like every
    /// other member.
    /// </summary>
    [PreserveSig]
    [MethodImpl( MethodImplOptions.PreserveSig )]
    unsafe int StrongNameTokenFromPublicKey( byte* pbPublicKeyBlob, uint cbPublicKeyBlob, out byte* ppbStrongNameToken, out uint pcbStrongNameToken );
  }
}
