/*
 * Export attribute that registers the marked class as an IQuickActionRule service, subject to the
 * base class's build-time checks.
 */
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    public sealed class ExportQuickActionRuleAttribute : OwnExportAttribute
    {
        public ExportQuickActionRuleAttribute()
            : base(typeof(IQuickActionRule))
        { }
    }
}
