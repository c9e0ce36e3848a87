/*
 * Adapts a Recorder to the WPF ICommand contract: derived commands supply the three internal
 * abstract members, and this base handles a missing recorder and dispatches on the parameter. It
 * listens to the recorder's PropertyChanged and raises CanExecuteChanged only when the property
 * named in the constructor changes, so bound controls query availability again.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using PostSharp.Patterns.Recording;

namespace PostSharp.Patterns.Model.Controls
{
    public abstract class UndoRedoCommandBase : ICommand
    {
        private readonly string canExecutePropertyName;
        public Recorder Recorder { get; private set; }

        internal abstract bool CanExecute();

        internal abstract void Execute();

        internal abstract void Execute( Operation operation);

        internal UndoRedoCommandBase( Recorder recorder, string canExecutePropertyName)
        {
            this.Recorder = recorder;
            this.canExecutePropertyName = canExecutePropertyName;

            if (recorder != null)
            {
                this.Recorder.PropertyChanged += OnRecorderPropertyChanged;
            }
        }

        private void OnRecorderPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other recorder properties are ignored; UndoCommand passes "CanUndo" and RedoCommand
            // passes "CanRedo".
            if (e.PropertyName == this.canExecutePropertyName)
            {
                this.OnCanExecuteChanged();
            }
        }



        public bool CanExecute(object parameter)
        {
            if (this.Recorder == null )
            {
                return false;
            }

            return this.CanExecute();
        }

        public void Execute(object parameter)
        {
            if (this.Recorder == null)
            {
                throw new InvalidOperationException("No Recorder has been assigned to the command.");
            }


            // A null parameter performs one step; any other value must be an Operation, or the
            // cast throws InvalidCastException.
            if (parameter == null)
            {
                this.Execute();
            }
            else
            {
                this.Execute( (Operation) parameter );
            }
        }


        public event System.EventHandler CanExecuteChanged;

        private void OnCanExecuteChanged()
        {
            // Copying the delegate first means a handler removed on another thread cannot be
            // nulled between the check and the call.
            var eh = this.CanExecuteChanged;
            eh?.Invoke( this, System.EventArgs.Empty );
        }
    }
}
