using System;
using System.Collections;
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using Task = System.Threading.Tasks.Task;


#pragma warning disable 1591  // implementation not annotated

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Represents a <see cref="IQuickAction"/> that represents the application of a simple custom attribute.
    /// It provides all the infrastructure necessary to implement quick actions, at this level, the quick action just involves
    /// the application of a custom attribute (and potentially the identification of ambiguities). 
    /// The developer can inherit this class in order to customize the action (e.g. the execution of specific actions or
    /// the detection of validation errors). For auto-generated quick-actions, this class is inherited by <see cref="CustomAttributeQuickActionInstance"/>
    /// anyway even if no specialized subclass is required. 
    /// The primary role of this class, as a quick-action, is to act as a factory for <see cref="CustomAttributeQuickActionInstance"/>, which itself
    /// associates the quick-action with a specific <see cref="QuickActionContext"/>.
    /// </summary>
    public abstract class CustomAttributeQuickAction : QuickAction
    {
        private readonly string attributeShortName;
        private readonly string attributeNamespace;
        private readonly string attributeName;
        private readonly string attributeFullName;

        private ICollection<string> attributeArguments;
        private IDictionary<string, string> attributeProperties;

        public override Version RequiredVersion => this.Package.MinVersion;

        public override string Id => this.attributeShortName;

        public virtual Packages.DependencySpec Package => ((CustomAttributeQuickActionRule)this.Rule).Package;

        public string AttributeShortName => this.attributeShortName;

        public string AttributeName => this.attributeName;

        public string AttributeFullName => this.attributeFullName;

        public string AttributeNamespace => this.attributeNamespace;

        [Child]
        public ICollection<string> AttributeArguments
        {
            get { return this.attributeArguments; }
            private set { this.attributeArguments = value; }
        }

        [Child]
        public IDictionary<string, string> AttributeProperties
        {
            get { return this.attributeProperties; }
            private set { this.attributeProperties = value; }
        }

        public void ConfigureMulticasting(MulticastTargets targets, MulticastAttributes defaultTypeAttributes, MulticastAttributes defaultMemberAttributes)
        {
            this.MulticastTargets = targets;
            this.MulticastDefaultTypeAttributes = MulticastAttributesComparer.OverrideMulticastAttributes(defaultTypeAttributes, MulticastAttributes.All);
            this.MulticastDefaultMemberAttributes = MulticastAttributesComparer.OverrideMulticastAttributes(defaultMemberAttributes, MulticastAttributes.All);
        }

        public MulticastTargets MulticastTargets { get; private set; }

        public MulticastAttributes MulticastDefaultTypeAttributes { get; private set; }

        public MulticastAttributes MulticastDefaultMemberAttributes { get; private set; }

        public override IQuickActionInstance CreateInstance(QuickActionContext context)
        {
            return new CustomAttributeQuickActionInstance(this, context);
        }

        internal void Invoke(QuickActionContext context)
        {
        }
    }
}
