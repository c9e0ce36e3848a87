using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Settings.Utilities.ValueTaskConversion;
using System;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Base class of a quick action acting on a custom attribute.
    /// </summary>
    public abstract partial class CustomAttributeQuickAction : QuickAction
    {
        private readonly string attributeShortName;
        private readonly string attributeNamespace;
        private readonly string attributeName;
        private readonly string attributeFullName;

        public override Version RequiredVersion => Package.MinVersion;

        public override string Id => this.attributeShortName;

        /// <summary>
        /// Gets the package that this quick action depends upon.
        /// </summary>
        public virtual PostSharp.VisualStudio.Services.Packages.DependencySpec Package =>
                ((CustomAttributeQuickActionRule)this.Rule).Package;

        /// <summary>
        /// Gets the short name of the attribute being matched.
        /// </summary>
        public string AttributeShortName => this.attributeShortName;

        /// <summary>
        /// Gets the name of the attribute being matched, excluding namespace.
        /// </summary>
        public string AttributeName => this.attributeName;

        /// <summary>
        /// Gets the full name of the attribute being matched, including namespace.
        /// </summary>
        public string AttributeFullName => this.attributeFullName;

        /// <summary>
        /// Gets the namespace of the attribute being matched.
        /// </summary>
        public string AttributeNamespace => this.attributeNamespace;

        /// <summary>
        /// Gets the collection of attribute constructor argument expressions.
        /// </summary>
        [Child]
        public ICollection<string> AttributeArguments { get; private set; }

        /// <summary>
        /// Gets the collection of attribute property assignment expressions.
        /// </summary>
        [Child]
        public IDictionary<string, string> AttributeProperties { get; private set; }

        /// <summary>
        /// Configures multicast properties.
        /// </summary>
        /// <param name="targets">Identifies the multicast targets.</param>
        /// <param name="defaultTypeAttributes">Determines which type attributes apply by default.</param>
        /// <param name="defaultMemberAttributes">Determines which member attributes apply by default.</param>
        public void ConfigureMulticasting( MulticastTargets targets, MulticastAttributes defaultTypeAttributes, MulticastAttributes defaultMemberAttributes )
        {
            this.MulticastTargets = targets;
            this.MulticastDefaultTypeAttributes = MulticastAttributesComparer.OverrideMulticastAttributes( defaultTypeAttributes, MulticastAttributes.All );
            this.MulticastDefaultMemberAttributes = MulticastAttributesComparer.OverrideMulticastAttributes( defaultMemberAttributes, MulticastAttributes.All );
        }

        /// <summary>
        /// Gets the multicast targets determining to which declaration this aspect should be applied.
        /// </summary>
        public MulticastTargets MulticastTargets { get; private set; }

        /// <summary>
        /// Gets default multicast attributes applied on all declaration that are not types.
        /// </summary>
        public MulticastAttributes MulticastDefaultMemberAttributes { get; private set; }

        /// <summary>
        /// Gets default multicast attributes applied on all types.
        /// </summary>
        public MulticastAttributes MulticastDefaultTypeAttributes { get; private set; }

        public override System.Threading.Tasks.ValueTask<IQuickActionInstance> CreateInstanceAsync(QuickActionContext context, System.Threading.CancellationToken cancellationToken)
        {
            return new CustomAttributeQuickActionInstance(this, context).ToValueTask<IQuickActionInstance>();
        }

        internal void Invoke( QuickActionContext context )
        {
        }
    }
}
