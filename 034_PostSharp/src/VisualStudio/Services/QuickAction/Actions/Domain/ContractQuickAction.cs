using PostSharp.Aspects;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;
using PostSharp.Serialization;
using PostSharp.Settings.Utilities.ValueTaskConversion;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Immutable]
    internal abstract partial class ContractQuickAction : CustomAttributeQuickAction
    {
    }
}
