/*
 * A wizard page exposing a message that outside code can read but not set.
 */
using PostSharp.Aspects;
using PostSharp.Extensibility;


namespace PostSharp.Settings.Wizard.Progress
{
  /// <summary>
  /// Interaction logic for WelcomePage.xaml
  /// </summary>
  public partial class WelcomePage : global::PostSharp.Settings.Wizard.WizardPage
  {
    public string Message
    {
      get;
      // Only this class, across its partial parts, can assign it.
      private set;
    }
  }
}
