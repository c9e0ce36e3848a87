// Namespaces that files of this library import but whose types stand in other libraries or in no part.
namespace PostSharp.Patterns.Aggregation { }
namespace PostSharp.Patterns.Composition { }
namespace PostSharp.Patterns.DynamicAdvising.Internals { }
namespace PostSharp.Patterns.Model.Implementation { }
namespace PostSharp.Patterns.Model.Serialization { }
namespace PostSharp.Patterns.Recording.Recorders { }
namespace PostSharp.Patterns.Common { }
namespace PostSharp.Patterns.Common.Utilities { }
namespace PostSharp.Collections { }
