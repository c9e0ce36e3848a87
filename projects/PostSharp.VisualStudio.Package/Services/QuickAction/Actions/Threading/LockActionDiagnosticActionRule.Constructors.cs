/*
 * Offers lock attributes on the methods of reader-writer-synchronized types. The constructor hands
 * targets and the threading package to the base, chains four filters that a method must pass, and
 * adds three lock actions that differ only in caption, attribute name and description. The
 * lockKinds table feeds the last filter, so a method that already carries any lock attribute is
 * offered nothing.
 */
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    // The constructors the lock rule (THR016) and its action lost: the actions, captions, attributes and descriptions
    // are 095's and 068's (PopulateActions); the targets and filters 068's LockAction base's (non-abstract instance
    // methods of a [ReaderWriterSynchronized] type that can be called from outside the object, without a lock
    // attribute already); the package the threading library's.
    internal sealed partial class LockActionDiagnosticActionRule
    {
        /// <summary>
        /// Eight names, more than the three attributes offered: a method marked [WriterLock] or
        /// [Yielder] is excluded too, though neither is added by this rule.
        /// </summary>
        private static readonly string[] lockKinds =
        {
            "PostSharp.Patterns.Threading.ReaderLockAttribute",
            "PostSharp.Patterns.Threading.WriterLockAttribute",
            "PostSharp.Patterns.Threading.ObserverLockAttribute",
            "PostSharp.Patterns.Threading.UpgradeableReaderLockAttribute",
            "PostSharp.Patterns.Threading.ReaderAttribute",
            "PostSharp.Patterns.Threading.WriterAttribute",
            "PostSharp.Patterns.Threading.YielderAttribute",
            "PostSharp.Patterns.Threading.UpgradeableReaderAttribute"
        };

        /// <summary>
        /// Only non-abstract instance methods are targets.
        /// </summary>
        public LockActionDiagnosticActionRule()
            : base( null, MulticastTargets.Method, MulticastAttributes.Instance | MulticastAttributes.NonAbstract, DependencySpec.ThreadingPatternsPackage )
        {
            // The declaring type must carry [ReaderWriterSynchronized], which the lock attributes
            // need, as their descriptions state.
            this.AddFilter( new DeclaringTypeFilter( true, new CustomAttributeFilter( "PostSharp.Patterns.Threading.ReaderWriterSynchronizedAttribute" ) ) );
            // Static members are rejected here as well as by the Instance flag given to the base.
            this.AddFilter( new NegateFilter( new StaticMemberFilter() ) );
            this.AddFilter( new BoundaryMemberFilter() );
            // A match on any one of the eight names excludes the method from every action below.
            this.AddFilter( new NegateFilter( new CustomAttributeFilter( lockKinds ) ) );

            // Added in reader, writer, upgradeable-reader order; all three share one action type.
            this.AddAction( new LockAction( this, "Acquire a reader lock", "PostSharp.Patterns.Threading.ReaderAttribute",
                                            "Execute the method within the scope of a reader lock. This aspect requires a reader-writer synchronized object." ) );
            this.AddAction( new LockAction( this, "Acquire a writer lock", "PostSharp.Patterns.Threading.WriterAttribute",
                                            "Execute the method within the scope of a writer lock. This aspect requires a reader-writer synchronized object." ) );
            this.AddAction( new LockAction( this, "Acquire an upgradeable reader lock", "PostSharp.Patterns.Threading.UpgradeableReaderAttribute",
                                            "Execute the method within the scope of an upgradable reader lock. This aspect requires a reader-writer synchronized object." ) );
        }

        private partial class LockAction
        {
            public LockAction( QuickActionRule rule, string caption, string attributeFullName, string description )
                : base( rule, caption, attributeFullName )
            {
                // Description and visibility are set after the base constructor, which takes only
                // the caption and attribute name.
                this.Description = description;
                this.DefaultVisibility = QuickActionVisibility.Featured;
            }
        }
    }
}
