/*
 * Exposes the inherited DteQuickActionContextEvaluator behavior, unchanged, as a MEF export for
 * quick-action context filtering.
 */
namespace PostSharp.VisualStudio.Package.View.QuickInfo
{
  using System.ComponentModel.Composition;
  using PostSharp.VisualStudio.Package.Services;
  using PostSharp.VisualStudio.Services.QuickAction;

  /// <summary>
  /// The export's contract is the interface, so importers only see
  /// IQuickActionContextFilterEvaluator members.
  /// </summary>
  [Export( typeof ( IQuickActionContextFilterEvaluator ) )]
  class Vs11QuickActionContextEvaluator : DteQuickActionContextEvaluator
  {
  }
}
