// A namespace that the backend's files import but whose types stand in no part (a later version).
namespace PostSharp.Patterns.Diagnostics.Foundation { }
