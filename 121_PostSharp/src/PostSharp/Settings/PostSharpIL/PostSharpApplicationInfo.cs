/*
 * Reports the SDK's version as text, a fixed product name and the Sdk product code.
 */
using PostSharp.Settings.Abstractions;

namespace PostSharp.Settings.PostSharpIL
{
  internal class PostSharpApplicationInfo : IApplicationInfo
  {
    public string Version => Sdk.ApplicationInfo.Version.ToString();

    public string ProductName => "PostSharp";

    public ProductCode ProductCode => ProductCode.Sdk;
  }
}
