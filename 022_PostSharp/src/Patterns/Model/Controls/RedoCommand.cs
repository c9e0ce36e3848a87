using System.Windows.Input;
using PostSharp.Aspects.Internals;
using PostSharp.Patterns.Recording;

namespace PostSharp.Patterns.Model.Controls
{
    /// <summary>
    /// An <see cref="ICommand"/> which calls <see cref="Recorder.Redo()"/>.
    /// </summary>
    public sealed class RedoCommand : UndoRedoCommandBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RedoCommand"/> class with the <see cref="RecordingServices.DefaultRecorder"/>.
        /// </summary>
        public RedoCommand()
            : this( RecordingServices.DefaultRecorder )
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RedoCommand"/> class with the specified <see cref="Recorder"/>.
        /// </summary>
        /// <param name="recorder">The <see cref="Recorder"/>.</param>
        public RedoCommand(Recorder recorder)
            : base( recorder, "CanRedo" )
        {
        }

        internal override bool CanExecute()
        {
            return this.Recorder.CanRedo;
        }

        internal override void Execute()
        {
            this.Recorder.Redo();
        }

        internal override void Execute(Operation operation)
        {
            this.Recorder.RedoTo( operation);
        }
    }
}
