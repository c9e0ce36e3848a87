/*
 * Implements strong-name key inspection and file signing on top of an IClrStrongName COM object
 * supplied by a subclass. GetKeyInfo turns a key given as bytes or as a container name into a
 * public key and then asks for the signature size. SignFile asks the CLR to sign a file and, if a
 * signature blob comes back, writes that blob at the given offset. Both methods hold a
 * PlatformLock around their native calls and free CLR-allocated buffers in finally blocks. Both
 * also loop with growing delays while one particular transient HRESULT keeps occurring. Content
 * signing is not supported.
 */
using PostSharp.Extensibility;
using PostSharp.Extensibility.BuildTimeLogging;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

namespace PostSharp.Platform.NetFramework;

[Obfuscation( Exclude = true )]
internal abstract class DotNetStrongNameService : IStrongNameService
{
    /// <summary>
    /// Never null after construction, because the constructor rejects null, so the methods below
    /// call it without checks.
    /// </summary>
    private readonly IClrStrongName clrStrongName;

    protected DotNetStrongNameService( IClrStrongName clrStrongName )
    {
        if ( clrStrongName == null )
        {
            throw new ArgumentNullException( nameof(clrStrongName) );
        }

        this.clrStrongName = clrStrongName;
    }

    public bool SupportsSignFile => true;

    /// <summary>
    /// SignFile is the only signing path. SignContent throws NotSupportedException, which matches
    /// this property.
    /// </summary>
    public bool SupportsSignContent => false;

    public StrongNameKeyInfo GetKeyInfo( StrongNameKey strongNameKey )
    {
        if ( strongNameKey == null )
        {
            throw new ArgumentNullException( nameof(strongNameKey) );
        }

        using var activity = EarlyTrace.StrongName?.Activity<StrongNameKey>(
            "DotNetStrongNameService.GetKeyInfo({0})",
            strongNameKey );

        // attempt counts passes through the loop, and delayMilliseconds grows by half after each
        // retried failure, truncated to int. Traced: sleeps of 100, 150, 225, 337, 505, 757 and
        // 1135 ms follow attempts 1 to 7, about 3.2 s in total. On attempt 8 the filter no longer
        // matches, so the error leaves the loop.
        var attempt = 0;
        var delayMilliseconds = 100; // The first error is experienced at 120-400 ms
        while ( true )
        {
            attempt++;

            try
            {
                // The lock is taken anew on each attempt, so it is already released during the
                // sleep between retries.
                using ( new PlatformLock() )
                {
                    unsafe
                    {
                        // Pins the key array for the native calls. When Bytes is null, fixed
                        // yields a null pointer and the container branch below runs instead.
                        fixed ( byte* pPublicKey = strongNameKey.Bytes )
                        {
                            byte* pPublicKeyAddress = null;
                            uint signatureSize = 0;
                            uint publicKeyLength = 0;
                            // mustFreePublicKey becomes true only when the CLR allocates the
                            // public key buffer. The pinned managed array must never be passed to
                            // StrongNameFreeBuffer.
                            var mustFreePublicKey = false;
                            var isPublicKeyOnly = true;

                            try
                            {
                                int result;

                                if ( strongNameKey.Bytes != null )
                                {
                                    // We have a raw key or a public key.
                                    PublicKeyHeader* publicKeyPointer = (PublicKeyHeader*) pPublicKey;

                                    // The first header field is compared with a fixed constant to
                                    // decide whether the bytes are already a public key. Any other
                                    // value sends the bytes to StrongNameGetPublicKey as private
                                    // key bytes.
                                    if ( publicKeyPointer->Magic == 0x31415352U )
                                    {
                                        // Already a public key
                                        EarlyTrace.StrongName?.WriteLine( "Got a public key." );
                                        isPublicKeyOnly = false;
                                        // Points straight into the pinned array, which is valid
                                        // only inside the fixed block. The signature size query
                                        // below therefore also runs inside that block.
                                        pPublicKeyAddress = pPublicKey;
                                        publicKeyLength = (uint) strongNameKey.Bytes.Length;
                                    }
                                    else
                                    {
                                        // From a key
                                        mustFreePublicKey = true;
                                        EarlyTrace.StrongName?.WriteLine( "Getting the public key from the private key bytes." );
                                        // The CLR returns a newly allocated public key blob and
                                        // its length through the out parameters. The finally block
                                        // frees that blob.
                                        result = this.clrStrongName.StrongNameGetPublicKey(
                                            null,
                                            pPublicKey,
                                            (uint) strongNameKey.Bytes.Length,
                                            out pPublicKeyAddress,
                                            out publicKeyLength );
                                        if ( result != HResult.S_OK )
                                        {
                                            HResultHelper.ThrowExceptionForHResult( result );
                                        }
                                    }
                                }
                                else
                                {
                                    // From a container
                                    EarlyTrace.StrongName?.WriteLine( "Getting the public key from the private key in a container." );
                                    mustFreePublicKey = true;

                                    // A null key blob with length 0 makes the CLR read the key
                                    // from the named container instead.
                                    result = this.clrStrongName.StrongNameGetPublicKey(
                                        strongNameKey.ContainerName,
                                        null,
                                        0,
                                        out pPublicKeyAddress,
                                        out publicKeyLength );

                                    if ( result != HResult.S_OK )
                                    {
                                        HResultHelper.ThrowExceptionForHResult( result );
                                    }
                                }

                                EarlyTrace.StrongName?.WriteLine( $"Getting the signature size. PublicKey={(pPublicKeyAddress == null ? "null" : $"byte[{publicKeyLength}]")}" );

                                // Both key sources meet here, and this call takes only the public
                                // key pointer and its length.
                                result = this.clrStrongName.StrongNameSignatureSize(
                                    pPublicKeyAddress,
                                    publicKeyLength,
                                    out signatureSize );

                                if ( result != HResult.S_OK )
                                {
                                    HResultHelper.ThrowExceptionForHResult( result );
                                }

                                // The signature size is cast from uint to int for
                                // StrongNameKeyInfo.
                                var strongNameKeyInfo = new StrongNameKeyInfo( (int) signatureSize, isPublicKeyOnly );
                                EarlyTrace.StrongName?.WriteLine( "Returning {0}.", strongNameKeyInfo );

                                return strongNameKeyInfo;
                            }
                            finally
                            {
                                // Also checking the pointer skips the free call when
                                // StrongNameGetPublicKey threw before assigning a buffer.
                                if ( mustFreePublicKey && pPublicKeyAddress != null )
                                {
                                    this.clrStrongName.StrongNameFreeBuffer( pPublicKeyAddress );
                                }
                            }
                        }
                    }
                }
            }
            catch ( Exception e ) when ( e.HResult == HResult.CORSEC_E_CONTAINER_NOT_FOUND && attempt < 8 )
            {
                // Reached only for CORSEC_E_CONTAINER_NOT_FOUND on attempts 1 to 7. The exception
                // is only traced, and the loop runs again after the delay.
                EarlyTrace.StrongName?.WriteLine( e.ToString() );
                Thread.Sleep( delayMilliseconds );

                delayMilliseconds = (int) ( delayMilliseconds * 1.5 );
            }
            catch ( COMException e )
            {
                // Every COMException that is not retried ends here, including the container error
                // once attempt 8 fails. It is reported as fatal PS0240 and then rethrown with its
                // original stack. Exceptions of other types that the filter above does not catch
                // propagate without this report.
                var message = string.Format(
                    CultureInfo.InvariantCulture,
                    "Error while getting key info for '{0}': {1}",
                    strongNameKey.FileName ?? strongNameKey.ContainerName,
                    e.Message );

                // This hint is appended only for the container-not-found code.
                if ( e.ErrorCode == HResult.CORSEC_E_CONTAINER_NOT_FOUND )
                {
                    message += ". This can happen if access to C:\\ProgramData\\Microsoft\\Crypto\\RSA\\MachineKeys is blocked, perhaps by antivirus.";
                }
                CoreMessageSource.Instance.Write(
                    MessageLocation.Unknown,
                    SeverityType.Fatal,
                    "PS0240",
                    message );

                throw;
            }
        }
    }

    public void SignContent( IEnumerable<ManagedBufferSegment> content, ManagedBufferSegment strongName, StrongNameKey strongNameKey )
    {
        throw new NotSupportedException();
    }

    public void SignFile( string file, long strongNameOffset, StrongNameKey strongNameKey )
    {
        using var activity = EarlyTrace.StrongName?.Activity<string, StrongNameKey>(
            "Sign( file={0}, strongNameKey={1})",
            file,
            strongNameKey );

        // Uses the same backoff as GetKeyInfo, but the retried code is ERROR_SHARING_VIOLATION,
        // which signals that the file is open elsewhere.
        var attempt = 0;
        var delayMilliseconds = 100; // The first error is experienced at 120-400 ms
        while ( true )
        {
            attempt++;
            try
            {
                // The lock is taken for each attempt and released before any retry sleep, as in
                // GetKeyInfo.
                using ( new PlatformLock() )
                {
                    unsafe
                    {
                        int result;
                        byte* pSignatureAddress = null;

                        try
                        {
                            uint signatureLength;

                            if ( strongNameKey.Bytes != null )
                            {
                                // We have a raw key or a public key.
                                EarlyTrace.StrongName?.WriteLine( "Signing with the private key bytes." );

                                // The key bytes stay pinned only for the duration of the call.
                                // ContainerName is passed alongside the bytes in this branch as
                                // well.
                                fixed ( byte* fixedBuffer = strongNameKey.Bytes )
                                {
                                    result = this.clrStrongName.StrongNameSignatureGenerationEx(
                                        file,
                                        strongNameKey.ContainerName,
                                        fixedBuffer,
                                        (uint) strongNameKey.Bytes.Length,
                                        out pSignatureAddress,
                                        out signatureLength,
                                        0x00000000 );

                                    if ( result != HResult.S_OK )
                                    {
                                        HResultHelper.ThrowExceptionForHResult( result );
                                    }
                                }
                            }
                            else
                            {
                                // From a container
                                EarlyTrace.StrongName?.WriteLine( "Signing with the private key container." );

                                result = this.clrStrongName.StrongNameSignatureGenerationEx(
                                    file,
                                    strongNameKey.ContainerName,
                                    null,
                                    0,
                                    out pSignatureAddress,
                                    out signatureLength,
                                    0x00000000 );

                                if ( result != HResult.S_OK )
                                {
                                    HResultHelper.ThrowExceptionForHResult( result );
                                }
                            }

                            // A non-null blob is copied into a managed array and written into the
                            // file at strongNameOffset. A null blob means nothing is written here.
                            if ( pSignatureAddress != null )
                            {
                                // We normally don't get the value of the signature, but it could happen on Mono.
                                EarlyTrace.StrongName?.WriteLine( "Got signature blob, write it into the file." );

                                byte[] signedContent = new byte[signatureLength];
                                BufferUtilities.CopyMemory( pSignatureAddress, signedContent );

                                // We manipulate the file with a *FileStream* instead of System.IO.File for 
                                // more compatibility, for example in ClickOnce or Silverlight platforms.
                                using ( FileStream fileStream = new FileStream( file, FileMode.Open, FileAccess.Write, FileShare.None ) )
                                {
                                    // FileShare.None keeps other writers out while the signature
                                    // bytes overwrite the file from this offset. The file grows
                                    // only if the offset plus the blob length runs past its end.
                                    fileStream.Seek( strongNameOffset, SeekOrigin.Begin );
                                    fileStream.Write( signedContent, 0, signedContent.Length );
                                }
                            }
                            else
                            {
                                EarlyTrace.StrongName?.WriteLine( "Got no signature blob, the signature should be written into the file." );
                            }
                        }
                        finally
                        {
                            // The blob is freed whether or not writing it succeeded.
                            if ( pSignatureAddress != null )
                            {
                                this.clrStrongName.StrongNameFreeBuffer( pSignatureAddress );
                            }
                        }

                        // Leaves the retry loop after one successful pass. Without this break, the
                        // file would be signed again on every iteration.
                        break;
                    }
                }
            }
            catch ( Exception e ) when ( e.HResult == HResult.ERROR_SHARING_VIOLATION && attempt < 8 )
            {
                // Reached only for ERROR_SHARING_VIOLATION on attempts 1 to 7.
                EarlyTrace.StrongName?.WriteLine( e.ToString() );
                Thread.Sleep( delayMilliseconds );

                delayMilliseconds = (int) ( delayMilliseconds * 1.5 );
            }
            catch ( COMException e )
            {
                // Reports COM failures that are not retried as fatal PS0240 together with the file
                // name, then rethrows.
                var message = string.Format(
                    CultureInfo.InvariantCulture,
                    "Error while signing file '{0}': {1}",
                    file,
                    e.Message );
                CoreMessageSource.Instance.Write(
                    MessageLocation.Unknown,
                    SeverityType.Fatal,
                    "PS0240",
                    message );
                throw;
            }
        }
    }
}
