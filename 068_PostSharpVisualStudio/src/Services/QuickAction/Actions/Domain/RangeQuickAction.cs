/*
 * Declares two empty types: an abstract contract action base and a range action deriving from it.
 */
using Microsoft.VisualStudio.Shell;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    abstract class ContractQuickAction : CustomAttributeQuickAction
    {
    }

    class RangeQuickAction : ContractQuickAction
    {
    }
}
