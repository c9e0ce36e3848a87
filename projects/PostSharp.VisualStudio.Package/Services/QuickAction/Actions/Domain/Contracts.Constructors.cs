using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    // Constructors of 034's contract rules and actions, which lost them. The actions of each rule are those of 095's
    // and 068's copies (PopulateActions) that 034 holds; the contracts apply to locations (fields, properties,
    // parameters), the targets of the contracts library's location contracts; the filters are those the fields of
    // the rules name (the contract attributes of the base, the eligible types of the number rule) and 068's
    // LocationTypeFilter on them; the captions are 095's where it has one, else the contract's own name.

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
            this.AddAction( new GreaterThanQuickAction( this ) );
        }
    }

    internal abstract partial class ContractQuickAction
    {
        protected ContractQuickAction( QuickActionRule rule, string caption, string contractName )
            : base( rule, caption, "PostSharp.Patterns.Contracts." + contractName + "Attribute" )
        {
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

    internal partial class LessThanQuickAction
    {
        public LessThanQuickAction( QuickActionRule rule ) : base( rule, "Require a value less than a bound", "LessThan" )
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
