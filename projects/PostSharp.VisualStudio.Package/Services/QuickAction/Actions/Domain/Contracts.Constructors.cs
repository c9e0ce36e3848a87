using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    // Constructors of 034's contract rules and actions, which lost them. The actions of each rule are those of 095's
    // and 068's copies (PopulateActions) that 034 holds; the contracts apply to locations (fields, properties,
    // parameters), the targets of the contracts library's location contracts; the filters are those the fields of
    // the rules name (the contract attributes of the base, the eligible types of the number rule) and 068's
    // LocationTypeFilter on them; the captions are 095's where it has one, else written from the contract's name.
    // The actions that 034 does not hold are 095's (phone, URL, positive, strictly less, strictly negative) and
    // 068's (negative, strictly greater); the required action (095's: its caption and description say what the contract
    // checks on a string and on another reference) and the range action are 095's (068's range file declares a second
    // ContractQuickAction).

    public abstract partial class ContractQuickActionDiagnosticActionRule
    {
        /// <summary>
        /// A contract rule: offered on locations that carry none of the value contracts of the library.
        /// </summary>
        protected ContractQuickActionDiagnosticActionRule()
            : base( null, MulticastTargets.Field | MulticastTargets.Property | MulticastTargets.Parameter, MulticastAttributes.All,
                    DependencySpec.CommonPatternsPackage )
        {
            this.AddFilter( new NegateFilter( new CustomAttributeFilter( customAttributes ) ) );
        }
    }

    public partial class RequiredContractQuickActionDiagnosticActionRule
    {
        public RequiredContractQuickActionDiagnosticActionRule()
        {
            this.AddFilter( new ReferenceTypeLocationFilter() );
            this.AddAction( new NotNullQuickAction( this ) );
            this.AddAction( new RequiredQuickAction( this ) );
        }
    }

    public partial class StringContractQuickActionDiagnosticActionRule
    {
        public StringContractQuickActionDiagnosticActionRule() : this( true )
        {
        }

        /// <summary>
        /// A rule on string locations; <paramref name="addFormatContracts"/> adds the format contracts (credit card,
        /// e-mail address), which the derived non-empty rule does not offer.
        /// </summary>
        protected StringContractQuickActionDiagnosticActionRule( bool addFormatContracts )
        {
            this.AddFilter( new LocationTypeFilter( "System.String" ) );

            if ( addFormatContracts )
            {
                this.AddAction( new CreditCardQuickAction( this ) );
                this.AddAction( new EmailAddressQuickAction( this ) );
                this.AddAction( new PhoneQuickAction( this ) );
                this.AddAction( new UrlQuickAction( this ) );
            }
        }
    }

    public partial class NotEmptyContractQuickActionDiagnosticActionRule
    {
        public NotEmptyContractQuickActionDiagnosticActionRule() : base( false )
        {
            this.AddAction( new NotEmptyQuickAction( this ) );
        }
    }

    public partial class NumberContractQuickActionDiagnosticActionRule
    {
        public NumberContractQuickActionDiagnosticActionRule()
        {
            this.AddFilter( new LocationTypeFilter( eligibleTypes ) );
            this.AddAction( new LessThanQuickAction( this ) );
            this.AddAction( new Contracts.StrictlyLessThanQuickAction( this ) );
            this.AddAction( new GreaterThanQuickAction( this ) );
            this.AddAction( new Contracts.StrictlyGreaterThanQuickAction( this ) );
            this.AddAction( new RangeQuickAction( this ) );
            this.AddAction( new PositiveQuickAction( this ) );
            this.AddAction( new StrictlyPositiveQuickAction( this ) );
            this.AddAction( new Contracts.NegativeQuickAction( this ) );
            this.AddAction( new Contracts.StrictlyNegativeQuickAction( this ) );
        }
    }

    internal abstract partial class ContractQuickAction
    {
        protected ContractQuickAction( QuickActionRule rule, string caption, string contractName )
            : base( rule, caption, "PostSharp.Patterns.Contracts." + contractName + "Attribute" )
        {
        }
    }

    internal partial class RequiredQuickAction
    {
        public RequiredQuickAction( QuickActionRule rule ) : base( rule, "Require a value", "Required" )
        {
        }

        private partial class Instance
        {
            public Instance( CustomAttributeQuickAction parent, QuickActionContext context ) : base( parent, context )
            {
            }
        }
    }

    internal partial class NotNullQuickAction
    {
        public NotNullQuickAction( QuickActionRule rule ) : base( rule, "Require a non-null value", "NotNull" )
        {
        }
    }

    internal partial class NotEmptyQuickAction
    {
        public NotEmptyQuickAction( QuickActionRule rule ) : base( rule, "Require a non-empty string", "NotEmpty" )
        {
        }
    }

    internal partial class CreditCardQuickAction
    {
        public CreditCardQuickAction( QuickActionRule rule ) : base( rule, "Require a credit card number", "CreditCard" )
        {
        }
    }

    internal partial class EmailAddressQuickAction
    {
        public EmailAddressQuickAction( QuickActionRule rule ) : base( rule, "Require an email address", "EmailAddress" )
        {
        }
    }

    internal partial class GreaterThanQuickAction
    {
        public GreaterThanQuickAction( QuickActionRule rule ) : base( rule, "Require a value greater than a bound", "GreaterThan" )
        {
        }
    }

    internal partial class PhoneQuickAction
    {
        public PhoneQuickAction( QuickActionRule rule ) : base( rule, "Require a phone number", "Phone" )
        {
        }
    }

    internal partial class UrlQuickAction
    {
        public UrlQuickAction( QuickActionRule rule ) : base( rule, "Require a URL", "Url" )
        {
        }
    }

    internal partial class PositiveQuickAction
    {
        public PositiveQuickAction( QuickActionRule rule ) : base( rule, "Require a positive value", "Positive" )
        {
        }
    }

    internal partial class StrictlyPositiveQuickAction
    {
        public StrictlyPositiveQuickAction( QuickActionRule rule ) : base( rule, "Require a strictly positive value", "StrictlyPositive" )
        {
        }
    }

    internal partial class LessThanQuickAction
    {
        public LessThanQuickAction( QuickActionRule rule ) : base( rule, "Require a value less than a bound", "LessThan" )
        {
        }
    }
}

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain.Contracts
{
    internal partial class StrictlyLessThanQuickAction
    {
        public StrictlyLessThanQuickAction( QuickActionRule rule ) : base( rule, "Require a value strictly less than a bound", "StrictlyLessThan" )
        {
        }
    }

    partial class StrictlyGreaterThanQuickAction
    {
        public StrictlyGreaterThanQuickAction( QuickActionRule rule ) : base( rule, "Require a value strictly greater than a bound", "StrictlyGreaterThan" )
        {
        }
    }

    internal partial class NegativeQuickAction
    {
        public NegativeQuickAction( QuickActionRule rule ) : base( rule, "Require a negative value", "Negative" )
        {
        }
    }

    internal partial class StrictlyNegativeQuickAction
    {
        public StrictlyNegativeQuickAction( QuickActionRule rule ) : base( rule, "Require a strictly negative value", "StrictlyNegative" )
        {
        }
    }
}

namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    public abstract partial class StringFilterBase
    {
        protected StringFilterBase( params string[] strings )
        {
            this.strings = new PostSharp.Patterns.Collections.AdvisableHashSet<string>( strings );
        }
    }

    // 068's RangeQuickActionBase calls it with the eligible types.
    public partial class LocationTypeFilter
    {
        public LocationTypeFilter( params string[] types ) : base( types )
        {
        }
    }
}

namespace PostSharp.VisualStudio.Services.QuickAction
{
    using PostSharp.VisualStudio.Services.QuickAction.Actions.Domain;

    // 095's range action (in the quick-action namespace, as its file has it): the contract's bounds are the
    // attribute's arguments, which the user writes, as with the less/greater-than actions.
    internal partial class RangeQuickAction
    {
        public RangeQuickAction( QuickActionRule rule ) : base( rule, "Require a value in a range", "Range" )
        {
        }
    }
}
