/*
 * Holds, in an abstract rule base, a fixed list of sixteen fully qualified contract attribute type
 * names. They fall into three groups: format validators, numeric bound and sign checks, and URL
 * and string-length checks.
 */
using System.ComponentModel.Composition;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Services.QuickAction.Messages;
using PostSharp.VisualStudio.Utils.UI;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    /// <summary>
    /// Abstract, so only derived rules are created; the class adds nothing beyond the private name
    /// list.
    /// </summary>
    public abstract class ContractQuickActionDiagnostic : CustomAttributeQuickActionRule
    {
        /// <summary>
        /// Static and readonly, so one array is shared by all derived rules. Each entry is a full
        /// type name, with namespace and "Attribute" suffix.
        /// </summary>
        static private readonly string[] customAttributes =
            new[]
                {
                    "PostSharp.Patterns.Contracts.CreditCardAttribute",
                    "PostSharp.Patterns.Contracts.EmailAddressAttribute",
                    "PostSharp.Patterns.Contracts.PhoneAttribute",
                    "PostSharp.Patterns.Contracts.RegularExpressionAttribute", 
                    "PostSharp.Patterns.Contracts.EnumDataTypeAttribute",   
                                        
                    "PostSharp.Patterns.Contracts.GreaterThanAttribute",
                    "PostSharp.Patterns.Contracts.PositiveAttribute",
                    "PostSharp.Patterns.Contracts.StrictlyPositiveAttribute",
                    "PostSharp.Patterns.Contracts.LessThanAttribute",
                    "PostSharp.Patterns.Contracts.RangeAttribute",
                    "PostSharp.Patterns.Contracts.NegativeAttribute",
                    "PostSharp.Patterns.Contracts.StrictlyGreaterThanAttribute", 
                    "PostSharp.Patterns.Contracts.StrictlyLessThanAttribute", 
                    "PostSharp.Patterns.Contracts.StrictlyNegativeAttribute", 

                    "PostSharp.Patterns.Contracts.UrlAttribute",   
                    "PostSharp.Patterns.Contracts.StringLengthAttribute",   
                };    
    }
}
