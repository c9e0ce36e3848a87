/*
 * Holds the services the package imports, as read-only properties of the nested ImportedServices
 * class. The class derives from AsyncInitializedObject, and the setters are private, so values are
 * assigned only inside ImportedServices. InitializePackageAsync awaits
 * services.WhenInitializedAsync before it starts anything that reads these properties, including
 * the command handlers and status queries. Code that uses a property should therefore run after
 * that wait has completed.
 */
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Licencing;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.View;
using PostSharp.VisualStudio.View.Assistant;
using PostSharp.VisualStudio.View.LearningHub;
using PostSharp.VisualStudio.View.Metrics;
using PostSharp.VisualStudio.View.Options;
using PostSharp.VisualStudio.View.Options.General;
using PostSharp.VisualStudio.View.PropertyPages;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Package
{
  public sealed partial class PostSharpPackage
      : Microsoft.VisualStudio.Shell.Package, IVsShellPropertyEvents, IAttachable, IThreadAware    
  {
    private partial class ImportedServices : AsyncInitializedObject
    {
      /// <summary>
      /// Gives the current solution model. GetSelectedProject reads its Solution property and
      /// treats null as "no project selected".
      /// </summary>
      public IWorkspaceService WorkspaceService { get; private set; }

      /// <summary>
      /// Synchronous and asynchronous auto-start services are kept in two separate lists.
      /// </summary>
      public IReadOnlyList<IAutoStartService> ExtensionServices { get; private set; }

      public IReadOnlyList<IAsyncAutoStartService> AsyncExtensionServices { get; private set; }

      /// <summary>
      /// QueryStatusForAddAspectAction asks this service whether an aspect can be added at the
      /// caret in the active document.
      /// </summary>
      public IAddAspectService AddAspectService { get; private set; }

      public IAdvancedOptions AdvancedOptions { get; private set; }

      public IDebuggerOptions DebuggerOptions { get; private set; }

      /// <summary>
      /// StartOpenLearningToolWindow checks IsEvaluation when it decides whether to open the
      /// Learning Hub on its own.
      /// </summary>
      public ILicensingService LicensingService { get; private set; }

      public QuickActionProvider QuickActionProvider { get; private set; }

      public IQuickActionContextFilterEvaluator QuickActionContextEvaluator { get; private set; }

      /// <summary>
      /// AddPolicyToProjectAction uses this factory to build a quick action context from the
      /// selected project.
      /// </summary>
      public IQuickActionContextFactory QuickActionContextFactory { get; private set; }

      /// <summary>
      /// Has the same interface type as WorkspaceService but is held in its own property.
      /// InitializePackageAsync subscribes OnSolutionOpened to its SolutionOpened event.
      /// </summary>
      public IWorkspaceService SolutionWatcher { get; private set; }

      /// <summary>
      /// The Add PostSharp command is hidden when IsPostSharpInstalled reports the selected project
      /// already has PostSharp.
      /// </summary>
      public IAddPostSharpService AddPostSharpService { get; private set; }

      /// <summary>
      /// Maps a document's full name to a PsDocumentInfo. GetActiveDocumentInfo treats a null
      /// result as "no usable document".
      /// </summary>
      public IDocumentTable DocumentTable { get; private set; }

      /// <summary>
      /// OpenOnStartup is one of the conditions that StartOpenLearningToolWindow checks.
      /// </summary>
      public ILearningHubOptions LearningHubOptions { get; private set; }
    }
  }
}
