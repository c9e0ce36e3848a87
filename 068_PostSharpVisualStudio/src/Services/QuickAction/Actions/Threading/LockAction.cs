/*
 * Base for method-level lock actions. They are offered only on non-abstract instance methods of a
 * class marked ReaderWriterSynchronizedAttribute, and never on a method that already has a lock
 * attribute. Subclasses supply only the display name and the attribute type name.
 */
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.NuGet;
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    internal abstract class LockAction : CustomAttributeQuickAction
    {
        /// <summary>
        /// Both the targets and the attributes are fixed here, so every subclass accepts the same
        /// kinds of methods.
        /// </summary>
        public LockAction( string name, string typeName )
            : base( name,
                    QuickActionCategory.Threading,
                    typeName,
                    PackageSpec.Threading30Package,
                    MulticastTargets.Method,
                    MulticastAttributes.Instance | MulticastAttributes.NonAbstract )
        {
            // Covers both spellings of each lock attribute, with and without "Lock". For example,
            // a method already marked WriterAttribute is not offered any lock action.
            string[] lockKinds = new[]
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

            // The declaring type, and not the method itself, must carry this attribute.
            AddFilter( new DeclaringTypeCustomAttributeFilter( "PostSharp.Patterns.Threading.ReaderWriterSynchronizedAttribute" ) );
            // The negated StaticMemberFilter rules out static methods, which the Instance
            // attribute already targets.
            AddFilter( new StaticMemberFilter().Negate() );
            AddFilter( new BoundaryMemberFilter() );
            // The negated filter hides the action as soon as any one of the eight listed
            // attributes is present.
            AddFilter( new CustomAttributeFilter( lockKinds ).Negate() );
        }
    }
}
