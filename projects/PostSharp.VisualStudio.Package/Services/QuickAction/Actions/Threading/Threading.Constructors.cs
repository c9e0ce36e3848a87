/*
 * Declares four threading rules and the actions they carry. The two method rules screen candidates
 * with attribute, type and signature filters; [Background] and [Dispatched] each exclude the
 * other, so a method is offered only one way to change the thread it runs on. The two
 * assembly-level rules pass a package compatibility set where the method rules pass null, and add
 * no filters. Each action sets its Threading category and description after the base constructor
 * has taken its caption and attribute name.
 */
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using PostSharp.VisualStudio.Services.TargetFramework;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    // Constructors of the threading rules that no copy holds: each rule has the action its PopulateActions gives
    // (095's); the targets, visibilities, filters, captions, attributes and descriptions are those of 068's actions,
    // the package the threading library's (068's Threading30Package; deadlock detection with 095's compatibility set
    // for it).

    internal sealed partial class BackgroundMethodActionDiagnostic
    {
        /// <summary>
        /// Non-abstract methods, static ones included, since no Instance flag is given.
        /// </summary>
        public BackgroundMethodActionDiagnostic()
            : base( null, MulticastTargets.Method, MulticastAttributes.NonAbstract, DependencySpec.ThreadingPatternsPackage )
        {
            // Skips methods already marked [Dispatched].
            this.AddFilter( new NegateFilter( new CustomAttributeFilter( "PostSharp.Patterns.Threading.DispatchedAttribute" ) ) );
            // Only void methods without ref or out parameters qualify: a method run as a task
            // hands no return value or written-back argument to a caller that has already moved
            // on.
            this.AddFilter( new VoidReturnTypeFilter() );
            this.AddFilter( new NegateFilter( new HasByRefParameter() ) );
        }

        private sealed partial class BackgroundMethodAction
        {
            public BackgroundMethodAction( QuickActionRule rule )
                : base( rule, "Execute method in the background", "PostSharp.Patterns.Threading.BackgroundAttribute" )
            {
                this.Category = QuickActionCategory.Threading;
                this.Description = "Execute the method in the background using System.Threading.Task.";
            }
        }
    }

    internal partial class DispatchedActionDiagnostic
    {
        /// <summary>
        /// Unlike the background rule, only instance methods, since the call is sent to the thread
        /// of an object.
        /// </summary>
        public DispatchedActionDiagnostic()
            : base( null, MulticastTargets.Method, MulticastAttributes.NonAbstract | MulticastAttributes.Instance, DependencySpec.ThreadingPatternsPackage )
        {
            this.AddFilter( new NegateFilter( new CustomAttributeFilter( "PostSharp.Patterns.Threading.BackgroundAttribute" ) ) );
            // Static members are excluded again, on top of the Instance flag.
            this.AddFilter( new NegateFilter( new StaticMemberFilter() ) );
            // The declaring type is matched against three dispatcher base types: WPF's
            // DispatcherObject, ISynchronizeInvoke and the library's IDispatcherObject.
            this.AddFilter( new DeclaringTypeFilter( true, new BaseTypeFilter( "System.Windows.Threading.DispatcherObject", "System.ComponentModel.ISynchronizeInvoke",
                                                                               "PostSharp.Patterns.Threading.IDispatcherObject" ) ) );
        }

        private partial class DispatchedAction
        {
            public DispatchedAction( QuickActionRule rule )
                : base( rule, "Execute method in the object thread", "PostSharp.Patterns.Threading.DispatchedAttribute" )
            {
                this.Category = QuickActionCategory.Threading;
                this.Description = "Dispatch the execution of the method to the preferred thread of the object, typically the UI thread.";
            }
        }
    }

    internal partial class DeadlockDetectionActionDiagnostic
    {
        /// <summary>
        /// Applies to the whole assembly, with the deadlock detection compatibility set passed
        /// first.
        /// </summary>
        public DeadlockDetectionActionDiagnostic()
            : base( PackageCompatibilitySet.DeadlockDetectionPackage, MulticastTargets.Assembly, MulticastAttributes.Default, DependencySpec.ThreadingPatternsPackage )
        {
        }

        internal partial class DeadlockDetectionAction
        {
            /// <summary>
            /// The name passed is the policy's full type name, with no Attribute suffix.
            /// </summary>
            public DeadlockDetectionAction( QuickActionRule rule )
                : base( rule, "Deadlock detection", "PostSharp.Patterns.Threading.DeadlockDetectionPolicy" )
            {
                this.Category = QuickActionCategory.Threading;
                this.Description = "Detect deadlocks in your application and throws an exception with detailed diagnostic information when one is found, instead of letting the application freeze. For better results, this policy should be added to all projects of the solution.";
            }
        }
    }

    // The thread-safety policy: an assembly-level policy of the threading library, like deadlock detection (its
    // caption is written from its name, its description from the article its action shows).
    internal partial class ThreadSafetyPolicyActionRule
    {
        /// <summary>
        /// Same shape as deadlock detection, with the threading compatibility set; this rule adds
        /// its single action in its own constructor.
        /// </summary>
        public ThreadSafetyPolicyActionRule()
            : base( PackageCompatibilitySet.ThreadingPackage, MulticastTargets.Assembly, MulticastAttributes.Default, DependencySpec.ThreadingPatternsPackage )
        {
            this.AddAction( new ThreadSafetyPolicyAction( this ) );
        }

        internal partial class ThreadSafetyPolicyAction
        {
            public ThreadSafetyPolicyAction( QuickActionRule rule )
                : base( rule, "Thread safety policy", "PostSharp.Patterns.Threading.ThreadSafetyPolicy" )
            {
                this.Category = QuickActionCategory.Threading;
                this.Description = "Detect thread safety issues in the classes of the project.";
            }
        }
    }
}
