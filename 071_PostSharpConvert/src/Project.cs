/*
 * Observable model of one project file. The path is fixed at construction. Setting the status or
 * status text raises PropertyChanged. Two projects are equal when their paths match, ignoring
 * case.
 */
using System;
using System.ComponentModel;

namespace PostSharp.Convert
{
    internal class Project : INotifyPropertyChanged, IEquatable<Project>
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public Project( string path )
        {
            this.Path = path;
        }

        public string Path { get; private set; }

        private void OnPropertyChanged()
        {
            if ( this.PropertyChanged != null )
            {
                // A null property name tells listeners that every property may have changed, so
                // bound views refresh all values.
                this.PropertyChanged( this, new PropertyChangedEventArgs( null ) );
            }
        }

        public string StatusText { get { return statusText; } set { statusText = value; this.OnPropertyChanged(); } }

        string statusText = "Selected";

        public ProjectStatus Status { get { return status; } set { status = value; this.OnPropertyChanged(); } }

        ProjectStatus status = ProjectStatus.Selected;

        #region IEquatable<Project> Members

        public bool Equals( Project other )
        {
            return string.Equals( Path, other.Path, StringComparison.InvariantCultureIgnoreCase );
        }

        #endregion
    }
}
