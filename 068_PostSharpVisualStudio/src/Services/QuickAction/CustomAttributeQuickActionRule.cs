/*
 * Base rule for custom-attribute quick actions. During initialization it collects the full
 * attribute names from its own actions and adds a negated CustomAttributeFilter built from them.
 * It also exposes the package that those actions report as required.
 */
namespace PostSharp.VisualStudio.Services.QuickAction
{
    using PostSharp.Patterns.Model;
    using PostSharp.VisualStudio.Services.Packages;
    using PostSharp.VisualStudio.Services.QuickAction.Filters;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DependencySpec = PostSharp.VisualStudio.Services.Packages.DependencySpec;

    public abstract class CustomAttributeQuickActionRule : QuickActionRule
    {
        protected override void Initialize()
        {
            base.Initialize();

            // Capacity is set to the action count, an upper bound because only custom-attribute
            // actions add a name.
            List<string> excludedAttributes = new List<string>( this.Actions.Count );
            this.PopulateExcludingCustomAttributes( excludedAttributes );
            // Negate inverts whatever CustomAttributeFilter matches for the collected names.
            this.AddFilter( new CustomAttributeFilter( excludedAttributes.ToArray() ).Negate() );
        }

        [Reference]
        public DependencySpec Package { get; private set; }

        /// <summary>
        /// Populates a list of attributes that have to be ignored.
        /// </summary>
        protected virtual void PopulateExcludingCustomAttributes( List<string> customAttributes )
        {
            // Actions of other types are skipped, and duplicate names are kept as they come.
            foreach ( IQuickAction action in this.Actions )
            {
                if ( action is CustomAttributeQuickAction customAttributeAction )
                {
                    customAttributes.Add( customAttributeAction.AttributeFullName );
                }
            }
        }
    }
}
