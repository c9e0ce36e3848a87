// Namespaces that the files of 119 import (and its XAML declares) without using a type of them here; declaring them
// lets those imports resolve.
namespace PostSharp.Settings.Dashboard { }
namespace PostSharp.Settings.Common { }
namespace PostSharp.Settings.Diagnostics { }
namespace PostSharp.Settings.Services.IssueReport { }
namespace PostSharp.Settings.Wizard.Actions { }
namespace PostSharp.Patterns.Aggregation { }
namespace PostSharp.Patterns.Collections.Immutable { }
