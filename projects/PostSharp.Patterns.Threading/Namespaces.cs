// Namespaces that files of this library import but whose types stand in other libraries or in no part.
namespace PostSharp.Patterns.Aggregation.Recipes { }
namespace PostSharp.Patterns.Threading.Backends.Default { }
namespace PostSharp.Patterns.Model.Threading { }
