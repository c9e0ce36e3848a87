using System.ComponentModel;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    // What [NotifyPropertyChanged] introduces into the multicast options, which the multicast method page listens
    // to. Unwoven, the aspect's advice on the setters does not run, so nothing raises the event here.
    public sealed partial class MulticastOptions : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
