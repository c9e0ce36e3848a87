/*
 * Makes a string-contract diagnostic available as a quick-action rule through a MEF export, and
 * contributes one NotEmptyQuickAction to the list of actions it offers.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Utilities;
using PostSharp.VisualStudio.Diagnostics;
using PostSharp.VisualStudio.Services.ContractInference;
using PostSharp.VisualStudio.Services.ContractInference.Domain;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Domain;
using PostSharp.VisualStudio.Services.QuickAction.Diagnostics;
using PostSharp.VisualStudio.Services.QuickAction.Providers;
using PostSharp.VisualStudio.SolutionExplorer;
using PostSharp.VisualStudio.TypeSystem;
using PostSharp.VisualStudio.Utils;


namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    /// <summary>
    /// The MEF Export attribute exposes this class to any importer of IQuickActionRule, so removing
    /// it hides the rule from composition.
    /// </summary>
    [Export( typeof(IQuickActionRule) )]
    public class NotEmptyContractQuickActionDiagnostic : StringContractQuickActionDiagnostic
    {

        /// <summary>
        /// Appends to the list it is given and leaves any entries already there untouched.
        /// </summary>
        protected override void PopulateActions( IList<IQuickAction> quickActions )
        {
            quickActions.Add( new NotEmptyQuickAction( this ) );
        }
    }
}
