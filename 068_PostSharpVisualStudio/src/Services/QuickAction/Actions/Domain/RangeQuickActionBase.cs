/*
 * Base for range contract actions. It limits them to locations whose type is a numeric primitive,
 * or a nullable form of one, by adding a LocationTypeFilter over a fixed list of type names.
 */
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    internal abstract class RangeQuickActionBase : ContractQuickAction
    {
        protected RangeQuickActionBase( string quickActionName, string customAttributeTypeName )
            : base( quickActionName, customAttributeTypeName )
        {
            // The constructor reads eligibleTypes even though the field is declared below it. This
            // works because static field initializers run before any instance constructor, so the
            // array is always filled by this point.
            this.AddFilter( new LocationTypeFilter( eligibleTypes ) );
        }

        /// <summary>
        /// Lists 11 numeric types and their 11 Nullable forms, 22 names in all. For example, a
        /// location typed int? matches through System.Nullable&lt;System.Int32&gt;. Types not
        /// listed here, such as bool, char or string, do not get range actions.
        /// </summary>
        private static readonly string[] eligibleTypes = new[]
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
}
