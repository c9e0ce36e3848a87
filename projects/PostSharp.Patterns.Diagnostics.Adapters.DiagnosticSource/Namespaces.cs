// A namespace that the adapter imports but whose types stand elsewhere (a later version).
namespace PostSharp.Patterns.Diagnostics.Options { }
