/*
 * Models a license tile with a title and description that reports it can always be opened, keeps
 * its remove link collapsed, and leaves the work of opening to a callback supplied at
 * construction.
 */
using System;
using System.Windows;

namespace PostSharp.HQ.Licensing
{
    sealed class LicenseTile
    {
        private readonly Action<Window> openCallback;
        private string _imagePath;

        public LicenseTile(string title, string description, Action<Window> openCallback)
        {
            this.Title = title;
            this.Description = description;
            this.openCallback = openCallback;
        }

        public string Title { get; private set; }

        public string Description { get; private set; }

        public string ImagePath { get; private set; }

        public Visibility RemoveLinkVisibility
        {
            get { return Visibility.Collapsed; }
        }

        public bool CanOpen
        {
            get
            { 
                return true;
            }
        }

        public void Remove( Window window)
        {
            throw new NotSupportedException();
        }

        public void Open(Window window)
        {
            // Hands the caller's window to the construction-time callback, which alone decides
            // what opening this tile does.
            this.openCallback(window);
        }
    }
}
