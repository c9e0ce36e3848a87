// Namespaces that files of this library import but whose types stand in the logging library (or in no part; PostSharp.Collections: nothing of it is used).
namespace PostSharp.Collections { }
namespace PostSharp.Patterns.Diagnostics.RecordBuilders { }
namespace PostSharp.Patterns.Diagnostics.Transactions { }
