// Namespaces that the files of 116 import and in which no type of this build stands: declared empty so that the
// imports resolve.
namespace PostSharp.Extensibility.Tasks { }
namespace PostSharp.Patterns.Diagnostics.Weaver.Formatters { }
namespace PostSharp.Patterns.Diagnostics.Weaver.Helpers { }
namespace PostSharp.Patterns.Diagnostics.Backends.Xml.Filters { }
namespace PostSharp.Patterns.Diagnostics.Configuration { }
namespace PostSharp.ReflectionMocks.Public { }
namespace PostSharp.Sdk.AspectWeaver.BuildTime { }
namespace PostSharp.Sdk.CodeModel.CodeActivities { }
namespace PostSharp.Sdk.Extensibility.Options { }
namespace PostSharp.Sdk.Extensibility.Serialization { }
