/*
 * Carries the editor data a quick action works on: the identifier's text range, the Visual Studio
 * automation code element, and its file code model. Each property has a private setter and is
 * marked as a reference, so the context points at these objects without owning them.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Internals;
using PostSharp.Constraints;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// The Immutable threading model treats the context as read-only once built.
    /// </summary>
    [Immutable]
    internal class DteQuickActionContext : QuickActionContext
    {
        #region P:PostSharp.VisualStudio.Services.QuickAction.DteQuickActionContext.CodeElementIdentifierRange

        [Reference]
        public PostSharp.VisualStudio.Model.Code.TextBufferRange CodeElementIdentifierRange { get; private set; }

        #endregion

        #region P:PostSharp.VisualStudio.Services.QuickAction.DteQuickActionContext.CodeElement

        [Reference]
        public EnvDTE.CodeElement CodeElement { get; private set; }

        #endregion

        #region P:PostSharp.VisualStudio.Services.QuickAction.DteQuickActionContext.FileCodeModel

        /// <summary>
        /// Reference keeps this automation object outside the immutable object's own children.
        /// </summary>
        [Reference]
        public EnvDTE.FileCodeModel FileCodeModel { get; private set; }

        #endregion
    }
}
