/*
 * Declares a sealed provider that adds no members, so all of its behavior comes from
 * ActionInstancesViewModelProviderBase.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.View.SuggestedActions;
#pragma warning disable 1591

namespace PostSharp.VisualStudio.Package.View.SuggestedActions
{
  // Applies PostSharp's Immutable threading model to the provider.
  [Immutable]
#pragma warning disable SA1649 // File name should match first type name
  internal sealed class ActionInstancesViewModelProvider : ActionInstancesViewModelProviderBase
#pragma warning restore SA1649 // File name should match first type name
  {
  }
}
