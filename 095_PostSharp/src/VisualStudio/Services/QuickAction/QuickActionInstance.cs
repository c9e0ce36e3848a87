using PostSharp;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.View.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
namespace PostSharp.VisualStudio.Services.QuickAction
{
  /// <summary>
  /// Represents an instance of <see cref="QuickAction"/>. Contains both the application logic, and the state of the smart tag invocation.
  /// </summary>
  [Immutable]
  public abstract class QuickActionInstance : IQuickActionInstance, IQuickActionProperties, IProgressTaskProvider
  {
    [Reference]
    private readonly Lazy<QuickActionInstanceState> state;
    /// <summary>
    /// Initializes a new <see cref="QuickActionInstance"/>.
    /// </summary>
    /// <param name="parent">The <see cref="QuickAction"/> that creates this instance.</param>
    /// <param name="context">The <see cref="QuickActionContext"/> of the invocation.</param>
    protected QuickActionInstance(QuickAction parent, QuickActionContext context)
    {
      Parent = parent;
      Context = context;
      parent.Rule.CompositionService.SatisfyImportsOnce(this);
      state = new Lazy<QuickActionInstanceState>(CreateState);
    }
    IQuickAction IQuickActionProperties.QuickAction
    {
      get
      {
        return Parent;
      }
    }
    /// <summary>
    /// Gets a value that indicates the quick action ordering. The higher the priority, the sooner in the list the
    /// action appears.
    /// </summary>
    /// <returns>
    /// A <see cref="T:System.Single" />.
    /// </returns>
    public virtual float Priority
    {
      get
      {
        return Parent.Priority;
      }
    }
    /// <summary>
    /// Gets a string that is shown in the smart tag.
    /// </summary>
    /// <returns>
    /// A <see cref="T:System.String" /> that provides a localized caption for the action.
    /// </returns>
    public virtual string Caption
    {
      get
      {
        return Parent.Caption;
      }
    }
    /// <summary>
    /// Gets a description of the current action.
    /// </summary>
    /// <returns>
    /// A <see cref="T:System.String" /> that indicates the description.
    /// </returns>
    public virtual string Description
    {
      get
      {
        return Parent.Description;
      }
    }
    /// <summary>
    /// Gets a value indicating whether this action has an associated dialog.
    /// </summary>
    /// <returns>
    /// Always returns <see langword="false" />.
    /// </returns>
    public virtual bool HasDialog
    {
      get
      {
        return false;
      }
    }
    /// <summary>
    /// Gets a value indicating whether the current action is enabled.
    /// </summary>
    /// <returns>
    /// Returns the value of the parent quick action by default.
    /// </returns>
    public virtual bool IsEnabled
    {
      get
      {
        return Parent.IsEnabled;
      }
    }
    /// <summary>
    /// Gets a value indicating whether invoke is supported.
    /// </summary>
    /// <returns>
    /// Always returns true.
    /// </returns>
    public bool IsInvokeSupported
    {
      get
      {
        return true;
      }
    }
    /// <summary>
    /// Creates a State instance.
    /// </summary>
    /// <returns>
    /// The <see cref="QuickActionInstanceState"/> instance of this <see cref="QuickActionInstance"/>.
    /// </returns>
    protected virtual QuickActionInstanceState CreateState()
    {
      return new QuickActionInstanceState();
    }
    /// <summary>
    /// Gets the <see cref="QuickActionInstanceState"/> of this instance.
    /// </summary>
    public QuickActionInstanceState State
    {
      get
      {
        return state.Value;
      }
    }
    /// <summary>
    /// Invoke this Quick Action.
    /// <param name="cancellationToken">The <see cref="CancellationToken"/>.</param>
    /// </summary>
    public virtual void Invoke(CancellationToken cancellationToken)
    {
      MetricsUtilities.ReportFeatureUsage(Parent.GetType().Name);
      List<IWizardProcess> wizardProcesses = new List<IWizardProcess>();
      if (Context.TargetProjects.Count > 0 && Parent.RequiredVersion != null)
      {
        UpgradePackageProcess upgradePackageProcess = new UpgradePackageProcess(Context.TargetProjects, Parent.RequiredVersion, Parent.NugetPackageService);
        if (upgradePackageProcess.IsRequired)
          wizardProcesses.Add(upgradePackageProcess);
      }
      IWizardProcess ui = GetUserInterface();
      IProgressTaskProvider tasks = null;
      bool needsWizard = false;
      ProgressTaskCollection tasksCollection = null;
      if (ui != null)
      {
        wizardProcesses.Add(ui);
        needsWizard = true;
        tasks = this;
      }
      else
      {
        tasksCollection = new ProgressTaskCollection(GetTasks(true).ToList());
        if (tasksCollection.Any((IProgressTask task) => task.IsLongRunning) || wizardProcesses.Count > 0)
        {
          needsWizard = true;
          tasks = tasksCollection;
        }
      }
      if (needsWizard)
      {
        wizardProcesses.Add(new ProgressProcess(tasks, true, true)
        {
          CompletedMessage = "The project has been successfully modified."
        });
        OpenWizard(wizardProcesses);
      }
      else
      {
        try
        {
          foreach (IProgressTask task2 in tasksCollection)
          {
            cancellationToken.ThrowIfCancellationRequested();
            task2.Execute(NullProgressTaskObserver.Instance, cancellationToken).GetAwaiter().GetResult();
          }
          OpenAssistToolWindow();
        }
        catch (OperationCanceledException)
        {
        }
      }
    }
    private void OpenAssistToolWindow()
    {
      if (Parent.AssistantService != null)
      {
        AssistantContent assistantContent = new AssistantContent(Caption);
        PopulateAssistantTasks(assistantContent);
        Post.Cast<AssistantContent, IFreezable>(assistantContent).Freeze();
        if (!assistantContent.IsEmpty)
          Parent.AssistantService.OpenAssistToolWindow(assistantContent);
      }
    }
    private void OpenWizard(List<IWizardProcess> wizardProcesses)
    {
      GuiThreadHelper.BeginInvoke(() =>
      {
        if (this.OpenWizardWindow(wizardProcesses))
          this.OpenAssistToolWindow();
      });
    }
    private bool OpenWizardWindow(List<IWizardProcess> wizardProcesses)
    {
      var wizard = new VsWizardWindow(wizardProcesses);
      wizard.Title = Parent.Caption;
      return wizard.ShowModal().GetValueOrDefault();
    }
    /// <summary>
    /// Gets the user interface of this action. Should return the same instance for a given instance.
    /// The default implementation returns <c>null</c>.
    /// </summary>
    /// <returns></returns>
    public virtual IWizardProcess GetUserInterface()
    {
      return null;
    }
    /// <summary>
    /// Gets the <see cref="QuickActionContext"/>.
    /// </summary>
    /// <value>
    /// An instance of <see cref="QuickActionContext"/> associated with the current quick action
    /// instance.
    /// </value>
    [Reference]
    public QuickActionContext Context { get; private set; }
    /// <summary>
    /// Gets the <see cref="QuickAction"/> that resulted in the creation of this <see cref="QuickActionInstance"/>.
    /// </summary>
    /// <value>
    /// The underlying <see cref="QuickAction"/>.
    /// </value>
    [Reference]
    public QuickAction Parent { get; private set; }
    /// <summary>
    /// Populates the assistant content shown after the action has been invoked.
    /// </summary>
    /// <param name="assistantContent">The <see cref="AssistantContent"/> to populate.</param>
    public virtual void PopulateAssistantTasks(AssistantContent assistantContent)
    {
      Parent.PopulateAssistantTasks(assistantContent);
    }
    /// <summary>
    /// Gets the set of <see cref="T:PostSharp.Settings.Wizard.Progress.IProgressTask"/> for the current quick action instance.
    /// </summary>
    /// <param name="acceptCache"><c>True</c> if task can use cache, <c>false</c> is cache must be refreshed.</param>
    /// <returns></returns>
    public abstract IEnumerable<IProgressTask> GetTasks(bool acceptCache);
    [Immutable]
    class NullProgressTaskObserver : IProgressTaskObserver
    {
      public static readonly NullProgressTaskObserver Instance = new NullProgressTaskObserver();
      public void SetStatusText(string status)
      {
      }
    }
  }
}
