/*
 * Models the logging quick action. LogActionInstance turns its state, a selected logging profile
 * plus optional multicast options, into the attribute name, constructor arguments and named
 * properties it emits, and adds a logging wizard after the base user interface.
 * LogActionInstanceState holds that selection under reader-writer synchronization. LogProfileModel
 * copies a logging profile's name and description. The profile names "Default" and "Exceptions"
 * are never emitted as a profile name; "Exceptions" instead switches the attribute to
 * LogException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Extensibility;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Recording.Search;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.View.Dialogs.Diagnostics;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    /// <summary>
    /// Reader-writer synchronization means fields are read and written only while holding the
    /// matching read or write access.
    /// </summary>
    [ReaderWriterSynchronized]
    public sealed class LogProfileModel
    {
        private string profileName;

        private string description;

        public string ProfileName
        {
            get
            {
                return this.profileName;
            }
            set
            {
                this.profileName = value;
            }
        }

        public string Description
        {
            get
            {
                return this.description;
            }
            set
            {
                this.description = value;
            }
        }

        /// <summary>
        /// Copies only Name and Description into a new model; profile is dereferenced, so it must
        /// not be null.
        /// </summary>
        public static LogProfileModel FromProfile( LoggingProfile profile)
        {
            return new LogProfileModel()
            {
                ProfileName = profile.Name,
                Description = profile.Description
            };
        }
    }

    [Immutable]
    public class LogActionInstance : CustomAttributeQuickActionInstance
    {
        /// <summary>
        /// Creating the derived state here is what makes the cast in State succeed.
        /// </summary>
        protected override QuickActionInstanceState CreateState()
        {
            return new LogActionInstanceState();
        }

        /// <summary>
        /// Hides the base State with a typed view over the same object.
        /// </summary>
        public  new LogActionInstanceState State
        {
            get
            {
                return (LogActionInstanceState)base.State;
            }
        }

        protected override void PopulateAttributeProperties(IDictionary<string, string> properties)
        {
            base.PopulateAttributeProperties(properties);

            LogActionInstanceState state = this.State;

            if (state.MulticastOptions != null)
            {
                this.SetMulticastOptions(state.MulticastOptions, properties);
            }

            // ProfileName is set as a named property only when the action targets a file and the
            // profile is not one of the two built-in names; for any other context it is left out.
            if (this.Context.ContextKind == QuickActionContextKind.File && state.SelectedProfile != null && state.SelectedProfile.ProfileName != "Default" && state.SelectedProfile.ProfileName != "Exceptions")
            {
                properties.Add("ProfileName", state.SelectedProfile.ProfileName);
            }
        }

        protected override void PopulateAttributeArguments(ICollection<string> arguments)
        {
            LogActionInstanceState state = this.State;

            if (state.SelectedProfile != null && state.SelectedProfile.ProfileName != "Default" && state.SelectedProfile.ProfileName != "Exceptions")
            {
                // Written as a C# string literal, so a profile named Verbose becomes the argument
                // "Verbose" with quotes; null or built-in profiles add no argument.
                arguments.Add(string.Format("\"{0}\"", state.SelectedProfile.ProfileName));
            }
        }

        public override IEnumerable<IProgressTask> GetTasks(bool acceptCache)
        {
            var tasks = new List<IProgressTask>();

            // Base tasks are enumerated and copied into the list while read access to the state is
            // held, so the state cannot be written during that enumeration; the returned list no
            // longer depends on the lock.
            using (var accessToken = this.State.QueryInterface<IThreadAware>(true).AcquireAccess(ObjectAccessLevel.Read))
            {
                foreach (IProgressTask baseTask in base.GetTasks(acceptCache))
                {
                    tasks.Add(baseTask);
                }
            }

            return tasks;
        }

        public override void PopulateAssistantTasks(AssistantContent assistantContent)
        {
            base.PopulateAssistantTasks(assistantContent);

            assistantContent.OtherTasks.Add(new OtherAssistantItem("configuring-logging-backend", "Configuring logging back-end", "A logging back-end must be configured before you can see the new detailed logging in log files.", "Read more", Links.ConfiguringLoggingBackend));
        }

        public override string AttributeShortName
        {
            get
            {
                // A null selection or any profile other than Exceptions yields Log, so
                // AttributeName becomes LogAttribute; Exceptions yields LogExceptionAttribute.
                if (this.State.SelectedProfile == null || this.State.SelectedProfile.ProfileName != "Exceptions")
                {
                    return "Log";
                }
                else
                {
                    return "LogException";
                }
            }
        }

        public override string AttributeName
        {
            get
            {
                return this.AttributeShortName + "Attribute";
            }
        }

        public override IEnumerable<string> GetImports()
        {
            // Union drops duplicates, so the namespace appears once even if the base already
            // imports it.
            return base.GetImports().Union(new[] { "PostSharp.Extensibility" });
        }

        public override bool HasDialog => true;

        public override IWizardProcess GetUserInterface()
        {
            IWizardProcess baseProcess = base.GetUserInterface();

            // The logging wizard always exists; when the base supplies its own process, both are
            // combined, the base process passed first.
            IWizardProcess thisProcess = new LogWizardProcess(this, this.Parent.Rule.CompositionService);

            if (  baseProcess != null)
            {
                return new CompositeProgressProcess(
                    baseProcess,
                    thisProcess
                    );
            }
            else
            {
                return thisProcess;
            }
        }
    }

    [ReaderWriterSynchronized]
    public class LogActionInstanceState : CustomAttributeQuickActionInstanceState
    {
        private MulticastOptions multicastOptions;

        private LogProfileModel selectedProfile;

        /// <summary>
        /// As a child, the options belong to this state's object tree.
        /// </summary>
        [Child]
        public MulticastOptions MulticastOptions
        {
            get
            {
                return this.multicastOptions;
            }
            set
            {
                this.multicastOptions = value;
            }
        }

        /// <summary>
        /// As a reference, the profile model is only pointed to, not owned, by this state.
        /// </summary>
        [Reference]
        public LogProfileModel SelectedProfile
        {
            get
            {
                return this.selectedProfile;
            }
            set
            {
                this.selectedProfile = value;
            }
        }
    }
}
