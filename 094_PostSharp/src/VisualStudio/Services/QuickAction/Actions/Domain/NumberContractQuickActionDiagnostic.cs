namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    using PostSharp.VisualStudio.Services.QuickAction.Actions.Domain.Contracts;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;

    /// <summary>
    /// Offers contract quick actions for numeric members.
    /// </summary>
    [Export(typeof(IQuickActionRule))]
    public class NumberContractQuickActionDiagnostic : ContractQuickActionDiagnostic
    {
        /// <summary>
        /// Eligible types.
        /// </summary>
        private static readonly string[] eligibleTypes = new string[]
        {
            "System.Int16", // C#
            "System.Int32", // C#
            "System.Int64", // C#
            "System.UInt16", // C#
            "System.UInt32", // C#
            "System.UInt64", // C#
            "System.Byte", // C#
            "System.SByte", // C#
            "System.Single", // C#
            "System.Double", // C#
            "System.Decimal", // C#
            "System.Nullable<System.Int16>", // C#
            "System.Nullable<System.Int32>", // C#
            "System.Nullable<System.Int64>", // C#
            "System.Nullable<System.UInt16>", // C#
            "System.Nullable<System.UInt32>", // C#
            "System.Nullable<System.UInt64>", // C#
            "System.Nullable<System.Byte>", // C#
            "System.Nullable<System.SByte>", // C#
            "System.Nullable<System.Single>", // C#
            "System.Nullable<System.Double>", // C#
            "System.Nullable<System.Decimal>" // C#
        };

        /// <summary>
        /// Populate the quick actions.
        /// </summary>
        protected override void PopulateActions(IList<IQuickAction> quickActions)
        {
            // Populate this diagnostic's quick actions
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
