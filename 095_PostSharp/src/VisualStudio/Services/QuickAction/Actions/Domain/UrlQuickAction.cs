namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [PostSharp.Patterns.Threading.Freezable]
    internal class UrlQuickAction : ContractQuickAction
    {
    }
}
