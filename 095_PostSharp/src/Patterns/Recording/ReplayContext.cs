using System.Collections.Generic;

namespace PostSharp.Patterns.Recording
{
    /// <summary>
    /// Context of the replay (undo or redo) of an operation.
    /// </summary>
    public sealed class ReplayContext
    {
        private Dictionary<object, object> customContext;

        internal ReplayContext()
        {
        }


        /// <summary>
        /// Gets a <c>bool</c> indicating whether the operation replay was successful.
        /// </summary>
        public bool Success { get; internal set; }


        public IDictionary<object, object> CustomContext
        {
            get
            {
                if ( this.customContext == null )
                {
                    this.customContext = new Dictionary<object, object>();
                }

                return this.customContext;
            }
        }
    }
}
