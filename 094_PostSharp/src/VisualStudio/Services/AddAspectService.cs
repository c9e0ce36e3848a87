using System;
using System.ComponentModel.Composition;
using System.Linq;
using PostSharp.Constraints;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.QuickAction.Actions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// Defines a service that can add best-fit aspect to the current code.
    /// </summary>
    [Immutable]
    public abstract class AddAspectService : IAddAspectService
    {
        /// <summary>
        /// The current composition service to use during computer Roslyn-based solution.
        /// </summary>
        [Reference]
        private readonly System.ComponentModel.Composition.ICompositionService compositionService;

        /// <summary>
        /// The quick action provider to evaluate PostSharp eligible quick actions for adding aspect.
        /// </summary>
        [Reference] 
        private readonly Lazy<QuickActionProvider> quickActionProvider;

        /// <summary>
        /// The current UI shell service to show message-box during the caret is located not on declaration.
        /// </summary>
        [Reference]
        private readonly IVsUIShell shell;

        /// <summary>
        /// Initializes a new instance of the <see cref="AddAspectService"/> class.
        /// </summary>
        /// <param name="compositionService">The current composition service.</param>
        /// <param name="serviceProvider">The service provider used to get the UI shell service.</param>
        /// <param name="quickActionProvider">The quick action provider.</param>
        protected AddAspectService(System.ComponentModel.Composition.ICompositionService compositionService, IServiceProvider serviceProvider, Lazy<QuickActionProvider> quickActionProvider)
        {
            this.compositionService = compositionService;
            this.quickActionProvider = quickActionProvider;
            this.shell = (IVsUIShell) serviceProvider.GetService(typeof(SVsUIShell));
        }

        /// <summary>
        /// Determines whether aspect can be added to current code.
        /// </summary>
        public abstract bool CanAddAspect();

        /// <summary>
        /// Creates the quick action context asynchronously.
        /// </summary>
        /// <param name="cache">The cache for quick action evaluation.</param>
        /// <param name="cancellationToken">The cancellation token to cancel providing the quick-action context.</param>
        public abstract Task<QuickActionContext> CreateQuickActionContextAsync(QuickActionEvaluationCache cache, CancellationToken cancellationToken);

        /// <summary>
        /// Adds the aspect into current code or shows the message-box.
        /// </summary>
        public void AddAspect()
        {
            this.AddAspectAsync(CancellationToken.None).GetAwaiter().GetResult();
            return;
        }

        private async Task AddAspectAsync(CancellationToken cancellationToken)
        {
            using (QuickActionEvaluationCache cache = new QuickActionEvaluationCache("AddAspectService"))
            {
                QuickActionContext context = await this.CreateQuickActionContextAsync(cache, cancellationToken);
                if (context == null)
                {
                    ShowMessage("Cannot add aspect", "Something went wrong. PostSharp cannot add aspect for current caret position. Please, could you try to add the aspect again?");
                    return;
                }

                IQuickActionInstance[] quickActionInstances = this.quickActionProvider.Value.
                   GetEligibleActions(context, cancellationToken).Where(a => !a.IsGroup).Select(a => a.CreateInstance(context)).ToArray();

                if (quickActionInstances.Length == 0)
                {
                    ShowMessage("No applicable aspect", "No aspect is applicable on current caret position.");
                    return;
                }

                AddAspectAction action = new AddAspectAction(quickActionInstances, "Add Aspect", this.compositionService);

                action.CreateInstance(context).Invoke(cancellationToken);
            }
        }

        private void ShowMessage(string title, string message)
        {
            Guid clsId = Guid.Empty;
            int result;
            this.shell.ShowMessageBox(0u, ref clsId, title, message, null, 0u, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST, OLEMSGICON.OLEMSGICON_INFO, 0, out result);
        }
    }
}
