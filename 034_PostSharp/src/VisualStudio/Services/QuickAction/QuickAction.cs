/*
 * Abstract base for quick actions: the constructor sets the rule, caption and default visibility,
 * and subclasses supply the required version and the asynchronous creation of an instance.
 * Interface members map back onto these properties, and Caption and Rule can be set only during
 * construction.
 */
#pragma warning disable
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    using Assistant;
    [ImmutableAttribute]
    public abstract class QuickAction : IQuickAction, IQuickActionProperties
    {
        public abstract Version RequiredVersion
        {
            get;
        }

        public abstract ValueTask<IQuickActionInstance> CreateInstanceAsync(
          QuickActionContext context,
          CancellationToken cancellationToken);

        [Reference]
        public QuickActionRule Rule { get; }

        /// <summary>
        /// Defaults to the runtime type's full name, so all instances of one subclass share an Id
        /// unless it is overridden.
        /// </summary>
        public virtual string Id => GetType().FullName;

        [Reference]
        public QuickActionCategory Category { get; protected set; }

        public QuickActionVisibility DefaultVisibility { get; protected set; }

        public bool IsEnabled => true;

        IQuickAction IQuickActionProperties.QuickAction => this;

        public float Priority { get; protected set; }

        public string Caption { get; private set; }

        public string Description { get; protected set; }

        public virtual bool IsGroup => false;

        /// <summary>
        /// Exposes the concrete rule through the interface's rule type.
        /// </summary>
        IQuickActionRule IQuickAction.Rule => Rule;

        public virtual void PopulateAssistantTasks(
          AssistantContent assistantContent)
        {
            // Overrides should call this base so the content keeps the action's Id.
            assistantContent.Id = Id;
        }

        protected QuickAction(QuickActionRule rule, string caption)
        {
            Caption = caption;
            DefaultVisibility = QuickActionVisibility.Default;
            Rule = rule;
        }
    }
}
#pragma warning restore
