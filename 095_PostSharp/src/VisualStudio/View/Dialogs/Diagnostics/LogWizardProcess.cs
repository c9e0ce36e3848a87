/*
 * Builds the page sequence for the logging wizard from a LogActionInstance model. The constructor
 * stores the model and then asks the composition service to fill the imported service provider and
 * profile repository, which GetParts depends on. GetParts first loads the logging profiles into
 * LogProfiles. It then adds the multicast targeting pages when the context calls for them, and
 * always ends with the log options page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics;
using PostSharp.VisualStudio.View.Dialogs.Multicast;

namespace PostSharp.VisualStudio.View.Dialogs.Diagnostics
{
    [ThreadAffine]
    public sealed class LogWizardProcess : IWizardProcess
    {
        [Import( typeof( SVsServiceProvider ) )] [Reference] private IServiceProvider serviceProvider;
        [Reference] [Import] private ILoggingProfileRepository loggingProfileRepository;
        [Reference] private LogActionInstance Model { get; set; }
        [Reference] public IList<LoggingProfile> LogProfiles { get; private set; }

        public LogWizardProcess( LogActionInstance model, ICompositionService compositionService )
        {
            this.Model = model;
            // Imports are filled here, so loggingProfileRepository and serviceProvider are set
            // before any call to GetParts uses them.
            compositionService.SatisfyImportsOnce( this );
        }

        public IWizardPart[] GetParts( IWizardController controller )
        {
            // A shared project yields null, so profiles come from the solution; the same happens
            // when TargetProjects is empty.
            Project project = this.Model.Context.IsSharedProject ? null : this.Model.Context.TargetProjects.FirstOrDefault();
            this.LogProfiles = project != null ? this.loggingProfileRepository.GetLogProfiles( project ) : this.loggingProfileRepository.GetLogProfiles( this.Model.Context.Solution );

            List<IWizardPart> wizardParts = new List<IWizardPart>();
            // Multicast pages are skipped only when the context is a declaration whose element is
            // a member; any other context kind or element kind gets them.
            if ( this.Model.Context.ContextKind != QuickActionContextKind.Declaration || this.Model.Context.CodeElement.Kind != CodeElementKind.Member )
            {
                wizardParts.Add(
                    new MulticastWizardProcess( this.Model.State.MulticastOptions, this.Model.Context )
                        .ToWizardPart( controller ) );
            }

            // The options page is always last and receives this process, whose LogProfiles were
            // filled at the start of this call.
            wizardParts.Add( new LogOptionsPage( controller, Model, this, (IVsUIShell) this.serviceProvider.GetService( typeof( SVsUIShell ) ) ) );
            return wizardParts.ToArray();
        }
    }
}
