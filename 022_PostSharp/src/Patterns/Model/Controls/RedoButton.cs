using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using PostSharp.Patterns.Recording;


namespace PostSharp.Patterns.Model.Controls
{
    /// <summary>
    /// Represents a <see cref="RepeatButton"/> to redo the last operation in a <see cref="Recorder"/>.
    /// </summary>
    [ComVisible(false)]
    public class RedoButton : UndoRedoButtonBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RedoButton"/> class.
        /// </summary>
        public RedoButton()
        {
            this.DefaultStyleKey = typeof(RedoButton);
        }

        internal override IEnumerable<Operation> GetOperations()
        {
            return this.ActualRecorder.RedoOperations.Reverse().Take(this.MaxOperationsCount);
        }

        internal override UndoRedoCommandBase CreateCommand()
        {
            return new RedoCommand(this.ActualRecorder);
        }

    }
}
