/*
 * Provides a single shared strong-name API whose IClrStrongName interface is fetched from the
 * current runtime's info object under a PlatformLock. Any failing HRESULT from that lookup is
 * turned into an exception.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using PostSharp.Hosting;

namespace PostSharp.Hosting.DotNet
{
  [Obfuscation(Exclude = true)]
  internal class DotNet40StrongNameApi : StrongNameApiBase
  {
    [Obfuscation(Exclude = true)]
    public static readonly DotNet40StrongNameApi Instance = new DotNet40StrongNameApi();
    private DotNet40StrongNameApi()
      : base(GetClrStrongName())
    {
    }
    private static IClrStrongName GetClrStrongName()
    {
      using (PlatformLock platformLock = new PlatformLock())
      {
        Guid iidClsid = new Guid(0xB79B0ACD, 0xF5CD, 0x409B, 0xB5, 0xA5, 0xA1, 0x62, 0x44, 0x61, 0x0B, 0x92);
        Guid riid = typeof(IClrStrongName).GUID;
        nint value;
        // A nonzero HRESULT is thrown before value is marshaled, so a failed lookup never reaches
        // GetObjectForIUnknown.
        int num = ClrIdentityProvider.GetRuntimeInfo().GetInterface(ref iidClsid, ref riid, out value);
        if (num != 0)
        {
          Marshal.ThrowExceptionForHR(num);
        }
        return (IClrStrongName)Marshal.GetObjectForIUnknown(value);
      }
    }
  }
}
