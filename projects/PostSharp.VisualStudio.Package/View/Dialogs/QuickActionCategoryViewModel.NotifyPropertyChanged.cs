using System.ComponentModel;

namespace PostSharp.VisualStudio.View.Dialogs
{
    /// <summary>
    /// The interface that the <c>[NotifyPropertyChanged]</c> aspect of the class introduces once woven (the weaver
    /// does not run on this build; the action list subscribes to it). Raising the event when a property changes is
    /// the aspect's part and stays with the weaver.
    /// </summary>
    public sealed partial class QuickActionCategoryViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
