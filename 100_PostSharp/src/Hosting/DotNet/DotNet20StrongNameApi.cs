/*
 * Signs assemblies and reads public keys through the strong-name functions exported by
 * mscoree.dll. The single Instance passes a private adapter to StrongNameApiBase. The adapter
 * implements IClrStrongName by forwarding each call to the matching native function. The native
 * functions return a bool, and the adapter turns it into an HRESULT-style result: 0 on success, or
 * the code from StrongNameErrorInfo on failure. Callers therefore handle errors the same way
 * whatever the underlying API is.
 */
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security;

namespace PostSharp.Hosting.DotNet
{
    [SuppressUnmanagedCodeSecurity]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    internal partial class DotNet20StrongNameApi : StrongNameApiBase
    {
        /// <summary>
        /// The constructor is private, so Instance is the only object of this type that this code
        /// creates.
        /// </summary>
        private DotNet20StrongNameApi()
            : base(new NativeStrongNameApi())
        {
        }

        /// <summary>
        /// Built during type initialization, when the class is first used.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public static readonly DotNet20StrongNameApi Instance = new DotNet20StrongNameApi();

        private partial class NativeStrongNameApi : IClrStrongName
        {
            [DllImport("mscoree.dll")]
            private static extern unsafe bool StrongNameSignatureSize(byte* pbStrongNameBlob, uint cbStrongNameBlob, out uint pcbSize);

            [DllImport("mscoree.dll")]
            private static extern int StrongNameErrorInfo();

            [DllImport("mscoree.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            private static extern unsafe bool StrongNameGetPublicKey(string pwzKeyContainer, byte* pbKeyBlob, int cbKeyBlob, out byte* ppbPublicKeyBlob, out uint pcbPublicKeyBlob);

            [DllImport("mscoree.dll", ExactSpelling = true)]
            private static extern unsafe void StrongNameFreeBuffer(byte* pbMemory);

            [DllImport("mscoree.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            private unsafe static extern bool StrongNameSignatureGenerationEx(string wszFilePath, string wszKeyContainer, byte* pbKeyBlob, uint cbKeyBlob, out byte* ppbSignatureBlob, out uint pcbSignatureBlob, uint dwFlags);

            /// <summary>
            /// The native function returns nothing, so this method always reports 0. It frees the
            /// buffers handed back by StrongNameGetPublicKey and StrongNameSignatureGenerationEx.
            /// </summary>
            unsafe int IClrStrongName.StrongNameFreeBuffer(byte* pbMemory)
            {
                StrongNameFreeBuffer(pbMemory);
                return 0;
            }

            unsafe int IClrStrongName.StrongNameGetPublicKey(
                       string pwzKeyContainer,
                       byte* pbKeyBlob,
                       uint cbKeyBlob,
                       out byte* ppbPublicKeyBlob,
                       out uint pcbPublicKeyBlob)
            {
                // The size is cast to int because this import declares that parameter as int.
                if (StrongNameGetPublicKey(pwzKeyContainer, pbKeyBlob, (int)cbKeyBlob, out ppbPublicKeyBlob, out pcbPublicKeyBlob))
                {
                    return 0;
                }
                else
                {
                    // StrongNameErrorInfo returns the error of the last strong-name call, so it
                    // must be read immediately after the failure, before any other strong-name
                    // function runs.
                    return StrongNameErrorInfo();
                }
            }

            unsafe int IClrStrongName.StrongNameSignatureGenerationEx(
             string wszFilePath,
             string wszKeyContainer,
             byte* pbKeyBlob,
             uint cbKeyBlob,
             out byte* ppbSignatureBlob,
             out uint pcbSignatureBlob,
             uint dwFlags)
            {

                // On success, ppbSignatureBlob points to memory owned by the native library, which
                // the caller frees with StrongNameFreeBuffer.
                if (StrongNameSignatureGenerationEx(wszFilePath, wszKeyContainer, pbKeyBlob, cbKeyBlob, out ppbSignatureBlob, out pcbSignatureBlob, dwFlags))
                {
                    return 0;
                }
                else
                {
                    return StrongNameErrorInfo();
                }
            }

            unsafe int IClrStrongName.StrongNameSignatureSize(byte* pbStrongNameBlob, uint cbStrongNameBlob, out uint pcbSize)
            {
                // Reports in pcbSize the number of bytes a signature takes for the given key blob.
                if (StrongNameSignatureSize(pbStrongNameBlob, cbStrongNameBlob, out pcbSize))
                {
                    return 0;
                }
                else
                {
                    return StrongNameErrorInfo();
                }
            }
        }
    }   
}
