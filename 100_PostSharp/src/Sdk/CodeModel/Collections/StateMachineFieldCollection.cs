using System.Collections.ObjectModel;

namespace PostSharp.Sdk.CodeModel.Collections
{
    /// <summary>
    /// A collection of state machine fields.
    /// </summary>
    public sealed class StateMachineFieldCollection : Collection<int>
    {
        /// <summary>
        /// Holds plain integers; duplicates are allowed and order is insertion order.
        /// </summary>
        public StateMachineFieldCollection() : base()
        {
        }
    }
}
