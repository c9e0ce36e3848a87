/*
 * Wraps an IClrStrongName interface to compute signature sizes and produce signatures, using
 * either an in-memory key blob or a named key container. Each operation runs under a PlatformLock
 * and turns every nonzero HRESULT into an exception. Any buffer the interface allocated is
 * released in a finally block, so native memory is freed even when a later call throws.
 */
using System;
using System.Runtime.InteropServices;
using PostSharp.Hosting;
using PostSharp.Hosting.DotNet;
using PostSharp.Sdk.Buffers;

internal abstract class StrongNameApiBase : StrongNameApi
{
  private readonly IClrStrongName strongName;
  protected StrongNameApiBase(IClrStrongName clrStrongName)
  {
    this.strongName = clrStrongName;
  }
  public override unsafe StrongNameKeyInfo GetKeyInfo(ContextInfo publicKeyOrToken)
  {
    StrongNameKeyInfo result;
    using (PlatformLock platformLock = new PlatformLock())
    {
      fixed (byte* numPtr = publicKeyOrToken.GetKeyBlob())
      {
        byte* zero = null;
        uint length;
        bool flag = false;
        bool flag2 = true;
        try
        {
          if (publicKeyOrToken.GetKeyBlob() != null)
          {
            KeyBlobHeader* ptr = (KeyBlobHeader*)numPtr;
            // A blob whose header carries this magic value is used directly as the public key over
            // its whole length, and only this branch sets flag2 to false.
            if ((*ptr).Magic == 0x31415352u)
            {
              flag2 = false;
              zero = numPtr;
              length = (uint)publicKeyOrToken.GetKeyBlob().Length;
            }
            else
            {
              // Any other blob has its public key extracted by the interface; flag marks that the
              // returned buffer belongs to the interface and must be freed.
              flag = true;
              int num = this.strongName.StrongNameGetPublicKey((string)null, numPtr, (uint)publicKeyOrToken.GetKeyBlob().Length, out zero, out length);
              if (num != 0)
              {
                Marshal.ThrowExceptionForHR(num);
              }
            }
          }
          else
          {
            flag = true;
            int num = this.strongName.StrongNameGetPublicKey(publicKeyOrToken.GetContainerName(), (byte*)null, 0u, out zero, out length);
            if (num != 0)
            {
              Marshal.ThrowExceptionForHR(num);
            }
          }
          int num2 = this.strongName.StrongNameSignatureSize(zero, length, out uint num3);
          if (num2 != 0)
          {
            Marshal.ThrowExceptionForHR(num2);
          }
          result = new StrongNameKeyInfo((int)num3, flag2);
        }
        finally
        {
          // When the blob was used directly, zero points into the pinned managed array, so it is
          // not handed to StrongNameFreeBuffer.
          if (flag && (UIntPtr)zero != UIntPtr.Zero)
          {
            this.strongName.StrongNameFreeBuffer(zero);
          }
        }
      }
    }
    return result;
  }
  public override unsafe byte[] Sign(string assemblyFile, ContextInfo privateKey, StrongNameFlags flags)
  {
    byte[] result;
    using (PlatformLock platformLock = new PlatformLock())
    {
      byte* ptr = null;
      try
      {
        int num;
        uint num2;
        if (privateKey.GetKeyBlob() != null)
        {
          fixed (byte* ptr2 = privateKey.GetKeyBlob())
          {
            num = this.strongName.StrongNameSignatureGenerationEx(assemblyFile, null, ptr2, (uint)privateKey.GetKeyBlob().Length, out ptr, out num2, (uint)flags);
            if (num != 0)
            {
              Marshal.ThrowExceptionForHR(num);
            }
          }
        }
        else
        {
          num = this.strongName.StrongNameSignatureGenerationEx(assemblyFile, privateKey.GetContainerName(), null, 0u, out ptr, out num2, (uint)flags);
          if (num != 0)
          {
            Marshal.ThrowExceptionForHR(num);
          }
        }
        // num2 is the signature length reported by the call, and the bytes are copied out before
        // the native buffer is released in finally.
        byte[] array = new byte[(long)num2];
        BufferUtilities.CopyMemory(ptr, array);
        result = array;
      }
      finally
      {
        if ((UIntPtr)ptr != UIntPtr.Zero)
        {
          this.strongName.StrongNameFreeBuffer(ptr);
        }
      }
    }
    return result;
  }
}
