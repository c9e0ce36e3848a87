using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// <para>Rule for auto-generated <see cref="CustomAttributeQuickAction"/> instances.</para>
    /// </summary>
    public abstract class CustomAttributeQuickActionRule : QuickActionRule
    {
        /// <summary>
        /// Gets the package specification of a referenced package.
        /// </summary>
        [Reference]
        public Packages.DependencySpec Package { get; private set; }

        /// <inheritdoc />
        protected override void Initialize()
        {
            base.Initialize();

            List<string> customAttributes = new List<string>(this.Actions.Count);
            this.PopulateExcludingCustomAttributes(customAttributes);

            AddFilter(new CustomAttributeFilter(customAttributes.ToArray()).Negate());
        }

        /// <summary>
        /// This method can be overriden in order to hide QuickActions for other variants of attribute.
        /// If e.g. AutoProperty attribute variant is handled by AutoPropertyRule(CustomAttributeQuickActionRule) 
        /// it is advised to handle ReactiveAutoPropertyAttribute and FileBasedAutoPropetyAttribute inside this method
        /// to hide CustomAttributeQuickActions for these attributes too.
        /// </summary>
        protected virtual void PopulateExcludingCustomAttributes(List<string> customAttributes)
        {
            foreach (IQuickAction quickAction in this.Actions)
            {
                CustomAttributeQuickAction custAttrQuickAction;
                if ((custAttrQuickAction = quickAction as CustomAttributeQuickAction) != null)
                {
                    customAttributes.Add(custAttrQuickAction.AttributeFullName);
                }
            }
        }
    }
}
