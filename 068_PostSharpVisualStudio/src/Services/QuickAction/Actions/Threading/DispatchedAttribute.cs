/*
 * Registers the quick action that applies PostSharp.Patterns.Threading.DispatchedAttribute from
 * the Threading 3.0 package to non-abstract instance methods.
 */
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Services.NuGet;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using Extensibility = PostSharp.Extensibility;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    /// <summary>
    /// Quick action that applies the <c>[Dispatched]</c> aspect.
    /// </summary>
    [Export(typeof(IQuickAction))]
    class DispatchedAttribute : CustomAttributeQuickAction
    {
        /// <summary>
        /// Three filters are added: the BackgroundAttribute filter and the static-member filter are
        /// negated. The base-type filter receives three names: DispatcherObject, ISynchronizeInvoke
        /// and IDispatcherObject.
        /// </summary>
        public DispatchedAttribute()
            : base( "Execute method in the object thread", QuickActionCategory.Threading, "PostSharp.Patterns.Threading.DispatchedAttribute", PackageSpec.Threading30Package, Extensibility.MulticastTargets.Method, Extensibility.MulticastAttributes.NonAbstract | Extensibility.MulticastAttributes.Instance )
        {
            Description = "Dispatch the execution of the method to the preferred thread of the object, typically the UI thread.";
            AddFilter( new CustomAttributeFilter( "PostSharp.Patterns.Threading.BackgroundAttribute" ).Negate() );
            AddFilter( new StaticMemberFilter().Negate() );
            AddFilter( new BaseTypeFilter( "System.Windows.Threading.DispatcherObject", "System.ComponentModel.ISynchronizeInvoke", "PostSharp.Patterns.Threading.IDispatcherObject" ) );

        }

    }
}
