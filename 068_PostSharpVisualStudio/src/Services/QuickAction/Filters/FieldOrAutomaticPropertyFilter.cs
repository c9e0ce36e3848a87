/*
 * Filter derived from CachableQuickActionFilter whose only own member reports the
 * field-or-automatic-property kind; being marked obsolete, every use draws a warning.
 */
using System;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
  [Obsolete("This rule does not work with message-bodied properties. Big refactoring needed.")]
  [Immutable]
  public class FieldOrAutomaticPropertyFilter : CachableQuickActionFilter
  {
    public override QuickActionFilterKind Kind
    {
      get
      {
        return QuickActionFilterKind.FieldOrAutomaticProperty;
      }
    }
  }
}
