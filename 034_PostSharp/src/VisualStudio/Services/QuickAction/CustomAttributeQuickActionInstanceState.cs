/*
 * Quick-action state that holds the list of projects an attribute action targets. Through
 * [Reference], those projects are referenced by this state rather than owned as its children.
 */
using System.Collections.Immutable;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Services.QuickAction
{
  public class CustomAttributeQuickActionInstanceState : QuickActionInstanceState
  {
    private ImmutableList<PsProjectInfo> targetProjects;

    [Reference]
    public ImmutableList<PsProjectInfo> TargetProjects
    {
      get { return this.targetProjects; }
      set { this.targetProjects = value; }
    }
  }
}
