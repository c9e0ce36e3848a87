using System.ComponentModel;

namespace PostSharp.HQ.CommonTasks
{
    // What [NotifyPropertyChanged] introduces into the download task once woven: the INotifyPropertyChanged
    // implementation that IProgressTask requires.
    public partial class DownloadFileTask
    {
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
