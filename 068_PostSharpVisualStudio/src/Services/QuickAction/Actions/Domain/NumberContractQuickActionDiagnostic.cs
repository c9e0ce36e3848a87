/*
 * Offers numeric contract quick actions. MEF discovers the class through its IQuickActionRule
 * export. When the rule is asked for its actions, it appends nine contract actions, passing each
 * one the rule itself. A private table lists numeric CLR type names in both plain and
 * System.Nullable<T> spelling.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Interop;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    /// <summary>
    /// The class is exported under the IQuickActionRule contract rather than its own type, so any
    /// importer of IQuickActionRule receives it alongside the other rules.
    /// </summary>
    [Export( typeof( IQuickActionRule ) )]
    public class NumberContractQuickActionDiagnostic : ContractQuickActionDiagnostic
    {
        /// <summary>
        /// Each numeric primitive appears twice, once plain and once wrapped as
        /// System.Nullable&lt;...&gt; with angle brackets. Nullable members such as int? therefore
        /// have an entry of their own, for example System.Nullable&lt;System.Int32&gt;.
        /// </summary>
        private static readonly string[] eligibleTypes =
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

        /// <summary>
        /// Actions are appended to the caller's list without clearing it, and the order of the Add
        /// calls is the order they end up in the list.
        /// </summary>
        protected override void PopulateActions( IList<IQuickAction> quickActions )
        {
            // Bound actions come first as non-strict/strict pairs (less than, then greater than),
            // followed by Range and then the sign-based pairs.
            quickActions.Add( new LessThanQuickAction( this ) );
            quickActions.Add( new Contracts.StrictlyLessThanQuickAction( this ) );
            quickActions.Add( new GreaterThanQuickAction( this ) );
            quickActions.Add( new Contracts.StrictlyGreaterThanQuickAction( this ) );
            quickActions.Add( new RangeQuickAction( this ) );
            quickActions.Add( new PositiveQuickAction( this ) );
            quickActions.Add( new StrictlyPositiveQuickAction( this ) );
            quickActions.Add( new Contracts.NegativeQuickAction( this ) );
            quickActions.Add( new Contracts.StrictlyNegativeQuickAction( this ) );
        }
    }
}
