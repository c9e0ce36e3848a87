/*
 * Scope of a quick action context: whole solution, one project or one declaration; Solution is 0
 * and the default.
 */
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.Licensing;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Services.QuickAction;

public enum QuickActionContextKind
{
    Solution,
    Project,
    Declaration,
}
