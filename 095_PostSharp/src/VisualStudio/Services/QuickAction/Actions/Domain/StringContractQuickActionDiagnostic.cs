/*
 * Exported through MEF as an IQuickActionRule, this diagnostic offers four string-format contract
 * quick actions: credit card, email address, phone and URL. It passes itself to each action, so
 * all four share one diagnostic.
 */
using PostSharp.VisualStudio.Services.QuickAction;
using System.Collections.Generic;
using PostSharp.CodeModel;
using PostSharp.Patterns.Diagnostics;
using PostSharp.VisualStudio.CodeModel;
using PostSharp.VisualStudio.TextAdornment;
using PostSharp.VisualStudio.TextAdornment.CodeHyper;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Domain.Contracts;
using System.ComponentModel.Composition;
using PostSharp.Model;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.VisualStudio.QuickInfo;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.VisualStudio.Properties;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Export(typeof(IQuickActionRule))]
    public class
 StringContractQuickActionDiagnostic : ContractQuickActionDiagnostic
    {

        /// <summary>
        /// Appends the four actions in a fixed order after whatever the list already holds; every
        /// call builds new action instances.
        /// </summary>
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            quickActions.Add(new CreditCardQuickAction(this));
            quickActions.Add(new EmailAddressQuickAction(this));
            quickActions.Add(new PhoneQuickAction(this));
            quickActions.Add(new UrlQuickAction(this));

        }


    }
}
