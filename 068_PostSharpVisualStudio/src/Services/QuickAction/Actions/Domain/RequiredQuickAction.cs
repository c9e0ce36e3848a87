/*
 * Offers the quick action for a required-value contract. CreateInstance pairs this action with the
 * current context in a nested Instance, whose caption and description depend on whether the
 * targeted code element is a string. String elements get wording that also rules out empty and
 * whitespace values.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Interop.Language.Node.Model;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    /// <summary>
    /// Adds a <see cref="RequiredAttribute"/>.
    /// </summary>
    [Freezable]
    internal partial class RequiredQuickAction : ContractQuickAction
    {
        /// <summary>
        /// Each call builds a new Instance bound to this action and the given context, with no
        /// caching between calls.
        /// </summary>
        public override IQuickActionInstance CreateInstance(QuickActionContext context)
            => new Instance(this, context);

        [Immutable]
        private partial class Instance : CustomAttributeQuickActionInstance
        {
            public override string Caption
            {
                get
                {
                    // A string element gets the stricter wording, and any other element mentions
                    // only null.
                    if (this.Context.CodeElement.IsString)
                    {
                        return "Require a non-null and non-whitespace value";
                    }
                    else
                    {
                        return "Require a non-null value";
                    }
                }
            }

            /// <summary>
            /// Uses the same IsString test as Caption, so the caption and description always
            /// describe the same check.
            /// </summary>
            public override string Description
            {
                get
                {
                    if (this.Context.CodeElement.IsString)
                    {
                        return "Throws an exception if the value is null, empty, or whitespace.";
                    }
                    else
                    {
                        return "Throws an exception if the value is null.";
                    }
                }
            }
        }
    }
}
