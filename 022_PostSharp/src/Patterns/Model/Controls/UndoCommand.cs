using System.Windows.Input;
using PostSharp.Patterns.Recording;
using PostSharp.Aspects.Internals;

namespace PostSharp.Patterns.Model.Controls
{
    /// <summary>
    /// An <see cref="ICommand"/> which calls <see cref="Recorder.Undo()"/>.
    /// </summary>
    public sealed class UndoCommand : UndoRedoCommandBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UndoCommand"/> class with the <see cref="RecordingServices.DefaultRecorder"/>.
        /// </summary>
        public UndoCommand()
            : this(RecordingServices.DefaultRecorder)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UndoCommand"/> class with the specified <see cref="Recorder"/>.
        /// </summary>
        /// <param name="recorder">The <see cref="Recorder"/>.</param>
        public UndoCommand(Recorder recorder)
            : base(recorder, "CanUndo")
        {
        }

        internal override bool CanExecute()
        {
            return this.Recorder.CanUndo;
        }

        internal override void Execute()
        {
            this.Recorder.Undo();
        }

        internal override void Execute( Operation operation )
        {
            this.Recorder.UndoTo(operation);
        }
    }
}
