/*
 * Contract rule for numeric targets. It holds the list of type names that count as numeric,
 * covering the eleven built-in integer and floating-point types and their nullable forms.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Language;
using Roslyn.Utilities;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Immutable]
    public partial class NumberContractQuickActionDiagnosticActionRule : ContractQuickActionDiagnosticActionRule
    {
        /// <summary>
        /// The plain entries come from typeof(...).FullName, such as System.Int32. The nullable
        /// entries are literals in angle-bracket form, which is not the backtick form
        /// typeof(int?).FullName returns, so they match only names spelled this way. Types such as
        /// char and bool are not in the list.
        /// </summary>
        private static readonly string[] eligibleTypes =
        {
            typeof(short).FullName,
            typeof(int).FullName,
            typeof(long).FullName,

            typeof(ushort).FullName,
            typeof(uint).FullName,
            typeof(ulong).FullName,

            typeof(byte).FullName,
            typeof(sbyte).FullName,

            typeof(float).FullName,
            typeof(double).FullName,
            typeof(decimal).FullName,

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
}
