// Namespaces that the settings wizard of 034 imports without using a type of them here (their types are in the
// settings program and the engine); declaring them lets those imports resolve.
namespace PostSharp.Settings.Vsx { }
namespace PostSharp.Settings.Utils { }
namespace PostSharp.Sdk.User { }
namespace PostSharp.Patterns.Xaml { }
