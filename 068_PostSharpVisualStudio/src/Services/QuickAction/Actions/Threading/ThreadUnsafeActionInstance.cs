/*
 * Holds the policy chosen for a custom-attribute quick action that always offers a dialog.
 * CreateUserInterfaceProcess hands this instance to the wizard process, whose options page binds
 * to it. PopulateAttributeArguments later turns the chosen Policy into an attribute argument.
 * Setting Policy raises PropertyChanged so bound views refresh.
 */
using System.Collections.Generic;
using System.ComponentModel;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Domain;
using PostSharp.VisualStudio.View.Dialogs.Model;
using PostSharp.VisualStudio.View.Dialogs.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    public class ThreadUnsafeActionInstance : AggregatableClientActionInstance
    {
        private ThreadUnsafePolicy threadUnsafePolicy;

        internal ThreadUnsafeActionInstance( CustomAttributeQuickAction parent, QuickActionContext context)
            : base( parent, context )
        {
            // Starts at Instance, the value that adds no attribute argument.
            this.Policy = ThreadUnsafePolicy.Instance;
        }

        public override bool HasDialog
        {
            get { return true; }
        }

        protected override AggregatableClientProcess CreateUserInterfaceProcess()
        {
            return new ThreadUnsafeWizardProcess( this, this.Parent.CompositionService );
        }

        public ThreadUnsafePolicy Policy
        {
            get { return this.threadUnsafePolicy; }

            set
            {
                this.threadUnsafePolicy = value;
                this.OnPropertyChanged( "Policy" );
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged( string propertyName )
        {
            // Read once into a local so the null check and the call see the same delegate.
            var handler = this.PropertyChanged;
            if ( handler != null )
                handler( this, new PropertyChangedEventArgs( propertyName ) );
        }

        protected override void PopulateAttributeArguments(ICollection<string> arguments)
        {
            // Instance adds nothing; ThreadAffine adds "ThreadUnsafePolicy.ThreadAffine".
            if ( this.threadUnsafePolicy != ThreadUnsafePolicy.Instance )
                arguments.Add( string.Format( "ThreadUnsafePolicy.{0}", this.threadUnsafePolicy.ToString() ) );
        }
    }

    public enum ThreadUnsafePolicy
    {
        Instance,

        ThreadAffine
    }
}
