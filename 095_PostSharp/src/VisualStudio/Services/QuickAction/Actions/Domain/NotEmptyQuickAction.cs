/*
 * Defines the contract quick action that requires a non-empty string. CreateInstance pairs the
 * action with a context in an immutable instance, whose Caption and Description return fixed text.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Utilities;
using PostSharp.VisualStudio.Services.ContractInference.Domain;
using PostSharp.VisualStudio.Services.ContractInference.Offline.Domain;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    internal class NotEmptyQuickAction : ContractQuickAction
    {
        /// <summary>
        /// Builds a new instance on every call. Nothing is cached, so each context gets its own
        /// instance.
        /// </summary>
        public override IQuickActionInstance CreateInstance( QuickActionContext context )
        {
            return new Instance( this, context );
        }

        /// <summary>
        /// Both properties return constant text, which fits the Immutable attribute applied here.
        /// </summary>
        [Immutable]
        private class Instance : CustomAttributeQuickActionInstance
        {
            public override string Caption
            {
                get { return "Require a non-empty string"; }
            }

            public override string Description
            {
                get { return "Throws an exception if the value is a null or empty string."; }
            }
        }
    }
}
