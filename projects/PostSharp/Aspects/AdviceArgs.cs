using System;
using System.Diagnostics;
using PostSharp.Reflection;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Base class of the arguments that woven code passes to advices; woven code gives one to
    /// <see cref="IInstanceScopedAspect.CreateInstance"/> with the object that gets its own aspect instance.
    /// </summary>
    [DebuggerNonUserCode, DebuggerStepThrough]
    public class AdviceArgs
    {
        [DebuggerHidden]
        public AdviceArgs( object instance )
        {
            this.Instance = instance;
        }

        /// <summary>
        /// Gets or sets the object on which the advised member runs (<c>null</c> for static members). For value types
        /// the woven code copies a changed instance back.
        /// </summary>
        public object Instance { [DebuggerHidden] get; [DebuggerHidden] set; }

        /// <summary>
        /// Gets or sets the identifier of the advised declaration, set by woven code.
        /// </summary>
        public DeclarationIdentifier DeclarationIdentifier { [DebuggerHidden] get; [DebuggerHidden] set; }
    }
}
