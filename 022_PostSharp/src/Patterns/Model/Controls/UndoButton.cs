using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using PostSharp.Patterns.Recording;

namespace PostSharp.Patterns.Model.Controls
{
    /// <summary>
    /// Represents a <see cref="RepeatButton"/> to undo the last operation in a <see cref="Recorder"/>.
    /// </summary>
    [ComVisible(false)]
    public class UndoButton : UndoRedoButtonBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UndoButton"/> class.
        /// </summary>
        public UndoButton()
        {
            this.DefaultStyleKey = typeof(UndoButton);
        }

        internal override UndoRedoCommandBase CreateCommand()
        {
            return new UndoCommand(this.ActualRecorder);
        }

        internal override IEnumerable<Operation> GetOperations()
        {
            return this.ActualRecorder.UndoOperations.Reverse().Take(this.MaxOperationsCount);
        }
    }
}
