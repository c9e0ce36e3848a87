/*
 * Supplies contract quick actions for numeric targets and is exported through MEF as an
 * IQuickActionRule, so a composition container can discover it. A static table names the numeric
 * types, and the PopulateActions override adds nine quick actions to a list the caller supplies.
 * Each action receives this diagnostic instance, so they all share it.
 */
using System;
using System.Collections.Generic;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.CodeModel;
using PostSharp.Patterns.Diagnostics;
using PostSharp.VisualStudio.CodeModel;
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
    public class NumberContractQuickActionDiagnostic : ContractQuickActionDiagnostic
    {
        /// <summary>
        /// Full names of the eleven built-in numeric types followed by their eleven Nullable forms,
        /// 22 entries in all.
        /// </summary>
        private static readonly String[] eligibleTypes;


        static NumberContractQuickActionDiagnostic()
        {
            // Nullable entries use the C#-style System.Nullable<T> spelling rather than the
            // reflection form with a backtick.
            eligibleTypes = new String[]
            {
                "System.Int16",
                "System.Int32",
                "System.Int64",
                "System.UInt16",
                "System.UInt32",
                "System.UInt64",
                "System.Byte",
                "System.SByte",
                "System.Single",
                "System.Double",
                "System.Decimal",
                "System.Nullable<System.Int16>",
                "System.Nullable<System.Int32>",
                "System.Nullable<System.Int64>",
                "System.Nullable<System.UInt16>",
                "System.Nullable<System.UInt32>",
                "System.Nullable<System.UInt64>",
                "System.Nullable<System.Byte>",
                "System.Nullable<System.SByte>",
                "System.Nullable<System.Single>",
                "System.Nullable<System.Double>",
                "System.Nullable<System.Decimal>"
            };
        }

        /// <summary>
        /// Appends to the list without clearing it, keeping existing entries, and creates fresh
        /// action instances on every call.
        /// </summary>
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {

            quickActions.Add(new LessThanQuickAction(this));
            quickActions.Add(new StrictlyLessThanQuickAction(this));
            quickActions.Add(new GreaterThanQuickAction(this));
            quickActions.Add(new StrictlyGreaterThanQuickAction(this));
            quickActions.Add(new RangeQuickAction(this));
            quickActions.Add(new PositiveQuickAction(this));
            quickActions.Add(new StrictlyPositiveQuickAction(this));
            quickActions.Add(new NegativeQuickAction(this));
            quickActions.Add(new StrictlyNegativeQuickAction(this));

        }

    }



}
