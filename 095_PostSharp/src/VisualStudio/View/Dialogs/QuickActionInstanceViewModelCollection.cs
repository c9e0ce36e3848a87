/*
 * Gives QuickActionInstanceViewModel items a named collection type, inheriting all behavior from
 * AdvisableCollection unchanged.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.View.Dialogs
{
  public class QuickActionInstanceViewModelCollection : AdvisableCollection<QuickActionInstanceViewModel>
  {
    public QuickActionInstanceViewModelCollection()
    {
      
    }
  }
}
