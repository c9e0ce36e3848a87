/*
 * Provides the "required" contract quick action. Its wording depends on the code element's type:
 * for strings it rejects null, empty or whitespace values, and for other types it rejects only
 * null. An instance is built for each request and returned as a completed ValueTask.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Utilities;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Settings.Utilities.ValueTaskConversion;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    internal partial class RequiredQuickAction : ContractQuickAction
    {
        /// <summary>
        /// Creates the instance synchronously and wraps it with ToValueTask, so the cancellation
        /// token is never consulted.
        /// </summary>
        public override ValueTask<IQuickActionInstance> CreateInstanceAsync( QuickActionContext context, CancellationToken cancellationToken )
        {
            return new Instance( this, context ).ToValueTask<IQuickActionInstance>();
        }

        [Immutable]
        private partial class Instance : CustomAttributeQuickActionInstance
        {
            public override string Caption
            {
                get
                {
                    // IsString chooses the wording: a string element gets the whitespace caption,
                    // while an int element gets the null-only caption.
                    if ( this.Context.CodeElement.IsString )
                    {
                        return "Require a non-null and non-whitespace value";
                    }
                    else
                    {
                        return "Require a non-null value";
                    }
                }
            }

            public override string Description
            {
                get
                {
                    // Description uses the same IsString test as Caption, so the caption and
                    // description always match for a given element.
                    if ( this.Context.CodeElement.IsString )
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
