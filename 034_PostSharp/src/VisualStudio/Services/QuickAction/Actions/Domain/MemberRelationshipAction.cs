using PostSharp.Extensibility;
using PostSharp.Patterns.Diagnostics;
using System.ComponentModel.Composition;
using PostSharp.Settings.Wizard;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.VisualStudio.View.Dialogs;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Language.TransformationSpecs;
using System.Collections.Immutable;
using PostSharp.VisualStudio.Services.QuickAction.Actions;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Client;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;


namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Immutable]
    internal partial class ChildAction : MemberRelationshipAction
    {
    }


    [Immutable]
    internal abstract partial class MemberRelationshipAction : CustomAttributeQuickAction
    {
    }

}
