/*
 * Builds the ordered list of wizard pages for a setup or settings run. The constructor decides
 * which sub-processes are needed: a license step when the deployment is not OEM and no user
 * registry license exists, and the Visual Studio tools step when that process reports it is
 * required. GetParts turns these sub-processes into pages. In setup mode it frames them with a
 * welcome page and closing message pages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.Extensibility.Licensing.Helpers;
using PostSharp.Sdk.User;
using PostSharp.Settings.Licensing;
using PostSharp.Settings.Vsx;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;

namespace PostSharp.Settings
{
  [Immutable]
  public class SetupProcess : IWizardProcess
  {
    private readonly bool isSetup;
    [Reference]
    private readonly WpfVsxProcess vsxProcess;

    /// <summary>
    /// Holds only the steps the constructor chose, in the order they were added. IsEmpty is true
    /// when neither step was needed.
    /// </summary>
    [Child(ItemsRelationship = RelationshipKind.Reference)]
    private AdvisableCollection<IWizardProcess> processes { get; set; } = new AdvisableCollection<IWizardProcess>();

    public bool IsEmpty
    {
      get
      {
        return this.processes.Count == 0;
      }
    }

    public IWizardPart[] GetParts(IWizardController controller)
    {
      List<IWizardPart> iwizardPartList = new List<IWizardPart>();
      if (this.isSetup)
        iwizardPartList.Add((IWizardPart) new WelcomePage(controller));
      // Each sub-process yields one part in insertion order, so the license page comes before the
      // tools page. With no sub-processes, setup mode shows an already-up-to-date notice instead.
      if (this.processes.Count > 0)
        iwizardPartList.AddRange((IEnumerable<IWizardPart>) Enumerable.ToList<IWizardPart>(Enumerable.Select<IWizardProcess, IWizardPart>((IEnumerable<IWizardProcess>) this.processes, (Func<IWizardProcess, IWizardPart>) (process => WizardProcessExtension.ToWizardPart(process, controller)))));
      else if (this.isSetup)
        iwizardPartList.Add((IWizardPart) new MessagePage(controller, "PostSharp Tools for Visual Studio is already installed and up to date. ", SystemIcons.Warning, false, true, true)
        {
          Caption = "PostSharp Visual Studio Tools",
          Label = "PostSharp Tools"
        });
      // The completion page is skipped only when the tools step is required and its prerequisites
      // are still missing.
      if (this.isSetup && (!this.vsxProcess.IsRequired || !this.vsxProcess.ArePrerequisitesMissing))
        iwizardPartList.Add((IWizardPart) new MessagePage(controller, "PostSharp is ready for use on your system.", (Icon) null, true, false, false)
        {
          Caption = "The installation has completed.",
          Label = "Completed"
        });
      return iwizardPartList.ToArray();
    }

    public SetupProcess(string vsVersion, bool isSetup)
    {
      this.isSetup = isSetup;
      // This is created even when it is never added to the list, because GetParts still reads its
      // IsRequired and ArePrerequisitesMissing.
      this.vsxProcess = new WpfVsxProcess(vsVersion, isSetup);
      if (!UserSettings.IsOemDeployment && !LicensingRegistryHelper.HasUserRegistryLicense())
      {
        TraceUtility.TraceInformation("Adding LicenseProcess");
        this.processes.Add((IWizardProcess) new LicenseProcess(false));
      }
      if (this.vsxProcess.IsRequired)
      {
        TraceUtility.TraceInformation("Adding WpfVsxProcess");
        this.processes.Add((IWizardProcess) this.vsxProcess);
      }
    }
  }
}
