/*
 * Cachable quick action filter whose only member reports the ReturnTypeIsVoid kind.
 */
namespace PostSharp.VisualStudio.Services.QuickAction.Filters
{
    public class VoidReturnTypeFilter : CachableQuickActionFilter
    {
        public override QuickActionFilterKind Kind => QuickActionFilterKind.ReturnTypeIsVoid;
    }
}
