using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Settings.Utilities.ValueTaskConversion;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Immutable]
    internal partial class GreaterThanQuickAction : ContractQuickAction
    {
    }
}
