/*
 * Wizard page holding a message, with change notification and single-thread access added by
 * attributes.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Wizard.Progress
{
  [NotifyPropertyChanged]
  [ThreadAffine]
  public partial class WelcomePage : WizardPage
  {
    /// <summary>
    /// Set only inside the class; changes raise change notifications.
    /// </summary>
    public string Message { get; private set; }
  }
}
