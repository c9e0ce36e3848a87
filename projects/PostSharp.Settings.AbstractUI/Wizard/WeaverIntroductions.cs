using System.ComponentModel;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Wizard
{
    // What the aspects of 119's wizard introduce once woven: [NotifyPropertyChanged] gives the page its
    // INotifyPropertyChanged implementation (IWizardPart requires it); [ThreadAffine] makes the wizard an
    // IDispatcherObject, whose Dispatcher the wizard implements explicitly.

    public partial class WizardPage
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged( string propertyName )
            => this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
    }

    public partial class Wizard : IDispatcherObject
    {
    }
}
