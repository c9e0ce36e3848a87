// Namespaces that the backend's files import but whose types stand elsewhere or in no part (later versions).
namespace PostSharp.Collections { }
namespace PostSharp.Patterns.Collections { }
namespace PostSharp.Patterns.Diagnostics.RecordBuilders.Messages { }
namespace PostSharp.Patterns.Diagnostics.Sinks { }
namespace PostSharp.Frigate.Structure { }
