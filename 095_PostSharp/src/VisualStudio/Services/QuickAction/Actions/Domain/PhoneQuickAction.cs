using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Utilities;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    internal partial class PhoneQuickAction : ContractQuickAction
    {
    }
}
