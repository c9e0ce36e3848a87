// Namespaces that the main-line files of this library import but whose types stand elsewhere or in no part (later
// versions of the library).
namespace PostSharp.Collections { }
namespace PostSharp.Patterns.Diagnostics.Backend { }
namespace PostSharp.Patterns.Diagnostics.Backends.Configuration { }
namespace PostSharp.Patterns.Diagnostics.Contexts.Extensions { }
namespace PostSharp.Patterns.Diagnostics.Custom.Host { }
namespace PostSharp.Patterns.Diagnostics.Extensibility { }
namespace PostSharp.Patterns.Diagnostics.Filtering { }
namespace PostSharp.Patterns.Diagnostics.Recording { }
namespace PostSharp.Patterns.Diagnostics.Remoting { }
namespace PostSharp.Patterns.Diagnostics.Weaving { }
namespace PostSharp.Patterns.Diagnostics.Runtime { }
