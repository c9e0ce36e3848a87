using System.Runtime.Versioning;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.Extensibility.Platforms
{
}
