/*
 * Builds the wizard for the thread-unsafe quick action. The base class is given the context's code
 * element as a CodeType, imports are satisfied through composition, and GetParts adds an options
 * page bound to the action.
 */
using System.ComponentModel.Composition;
using System.Linq;
using EnvDTE;
using PostSharp.HQ.Wizard;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Threading;
using PostSharp.VisualStudio.View.Dialogs.Model;


namespace PostSharp.VisualStudio.View.Dialogs.Threading
{
  internal class ThreadUnsafeWizardProcess : AggregatableClientProcess
  {
    private readonly ThreadUnsafeActionInstance model;

        internal ThreadUnsafeWizardProcess( ThreadUnsafeActionInstance model, ICompositionService compositionService)
            : base( (CodeType)model.Context.CodeElement )
    {
        this.model = model;

        compositionService.SatisfyImportsOnce( this );
    }

    public override IWizardPart[] GetParts( IWizardController controller )
    {
        // Union appends the page after the base parts and drops duplicates.
        return base.GetParts( controller ).Union( new IWizardPart[] { new ThreadUnsafeOptionsPage( controller, this.model ) } ).ToArray();
    }
  }
}
