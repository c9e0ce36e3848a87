/*
 * Base for quick actions that apply a custom attribute. It holds the attribute's names, positional
 * arguments, named properties and multicast settings. Its Id comes from the short name, and its
 * required version comes from the package of its owning rule. CreateInstance makes a new instance
 * for each context. Because the class is freezable, its state has to be set before the object is
 * frozen.
 */
namespace PostSharp.VisualStudio.Services.QuickAction
{
    using PostSharp.Extensibility;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Services.Packages;
    using System;
    using System.Collections.Generic;

    [Freezable]
    public abstract class CustomAttributeQuickAction : QuickAction
    {
        private readonly string attributeShortName;
        private readonly string attributeNamespace;
        private readonly string attributeName;
        private readonly string attributeFullName;
        /// <summary>
        /// The argument and property collections can be replaced only through the private setters
        /// of their properties.
        /// </summary>
        private ICollection<string> attributeArguments;
        private IDictionary<string, string> attributeProperties;

        public override Version RequiredVersion => this.Package.MinVersion;

        public override string Id => this.attributeShortName;

        /// <summary>
        /// Casts the owning rule, so this fails if Rule is not a CustomAttributeQuickActionRule.
        /// RequiredVersion reads its version through this property.
        /// </summary>
        public virtual DependencySpec Package => ( (CustomAttributeQuickActionRule) this.Rule ).Package;

        public string AttributeShortName => this.attributeShortName;

        public string AttributeName => this.attributeName;

        public string AttributeFullName => this.attributeFullName;

        public string AttributeNamespace => this.attributeNamespace;

        /// <summary>
        /// As a child, the collection is owned by this action under the aggregation model, unlike
        /// the rules' Package reference.
        /// </summary>
        [Child]
        public ICollection<string> AttributeArguments
        {
            get => this.attributeArguments;
            private set => this.attributeArguments = value;
        }

        [Child]
        public IDictionary<string, string> AttributeProperties
        {
            get => this.attributeProperties;
            private set => this.attributeProperties = value;
        }

        /// <summary>
        /// The one place in this class that sets the three multicast properties. Until it is called
        /// they keep the enum's default value.
        /// </summary>
        public void ConfigureMulticasting(
            MulticastTargets targets,
            MulticastAttributes defaultTypeAttributes,
            MulticastAttributes defaultMemberAttributes )
        {
            this.MulticastTargets = targets;
            // The type and member defaults are each passed to OverrideMulticastAttributes with the
            // same mask. The mask covers the Any groups for visibility, scope, abstraction,
            // virtuality, implementation, literal, generation and parameter, so both are treated
            // alike.
            this.MulticastDefaultTypeAttributes = MulticastAttributesComparer.OverrideMulticastAttributes(
                defaultTypeAttributes,
                MulticastAttributes.AnyVisibility | MulticastAttributes.AnyScope | MulticastAttributes.AnyAbstraction |
                MulticastAttributes.AnyVirtuality | MulticastAttributes.AnyImplementation | MulticastAttributes.AnyLiteral |
                MulticastAttributes.AnyGeneration | MulticastAttributes.AnyParameter );

            this.MulticastDefaultMemberAttributes = MulticastAttributesComparer.OverrideMulticastAttributes(
                defaultMemberAttributes,
                MulticastAttributes.AnyVisibility | MulticastAttributes.AnyScope | MulticastAttributes.AnyAbstraction |
                MulticastAttributes.AnyVirtuality | MulticastAttributes.AnyImplementation | MulticastAttributes.AnyLiteral |
                MulticastAttributes.AnyGeneration | MulticastAttributes.AnyParameter );
        }

        public MulticastTargets MulticastTargets { get; private set; }

        public MulticastAttributes MulticastDefaultTypeAttributes { get; private set; }

        public MulticastAttributes MulticastDefaultMemberAttributes { get; private set; }
        

        /// <summary>
        /// Each call builds a fresh instance tied to this action and the given context.
        /// </summary>
        public override IQuickActionInstance CreateInstance( QuickActionContext context )
        {
            return new CustomAttributeQuickActionInstance( this, context );
        }
        
        internal void Invoke(QuickActionContext context)
        {
        }
    }
}
