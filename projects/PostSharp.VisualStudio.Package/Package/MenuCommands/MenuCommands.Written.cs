using System;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Package;
using PostSharp.VisualStudio.View.AspectExplorer;
using PostSharp.VisualStudio.View.MenuCommands.Web;

namespace PostSharp.VisualStudio.View.MenuCommands
{
    /// <summary>
    /// What the model library's aspects introduce into the menu commands once woven (the weaver does not run on this
    /// build): the members of <see cref="IAttachable"/>; a command's only child is its web-link handler.
    /// </summary>
    public abstract partial class MenuCommandBase
    {
        private readonly AttachableState attachable = new AttachableState();

        object IAggregatable.Parent => this.attachable.Parent;

        RelationshipKind IAggregatable.ParentRelationship => this.attachable.Relationship;

        event EventHandler IAggregatable.ParentChanged
        {
            add => this.attachable.ParentChanged += value;
            remove => this.attachable.ParentChanged -= value;
        }

        event EventHandler<AncestorChangedEventArgs> IAggregatable.AncestorChanged
        {
            add => this.attachable.AncestorChanged += value;
            remove => this.attachable.AncestorChanged -= value;
        }

        bool IAggregatable.VisitChildren( ChildVisitor visitor, ChildVisitorOptions options, object state ) => this.VisitChildren( visitor, state );

        protected virtual bool VisitChildren( ChildVisitor visitor, object state ) => true;

        bool IAttachable.AttachToParent( RelationshipInfo relationshipInfo, IAttacher attacher, object attacherState ) => this.attachable.Attach( this, relationshipInfo, attacher );

        bool IAttachable.DetachFromParent() => this.attachable.Detach( this );

        void IAttachable.OnDeserialization( object caller )
        {
        }
    }

    // The constructors that the Aspect Explorer window (022) calls and that its commands lost: each command is on the
    // package's command set (GuidList), as the window's commands of the older lines (068) are, with 068's identifiers
    // for the copy-name and navigate commands.

    public sealed partial class ShowOptionPageCommand<TOptionPage>
    {
        public ShowOptionPageCommand( uint commandID ) : base( GuidList.guidAspectPackageCmdSet, commandID )
        {
        }
    }

    public sealed partial class StartUiProgramMenuCommand
    {
        public StartUiProgramMenuCommand( uint commandID, string arguments, bool startWithElevation )
            : this( GuidList.guidAspectPackageCmdSet, commandID, arguments, startWithElevation )
        {
        }
    }
}

namespace PostSharp.VisualStudio.View.MenuCommands.Web
{
    public sealed partial class OpenWebBrowserMenuCommand
    {
        public OpenWebBrowserMenuCommand( uint commandID, string url, string campaign, string queryStringParameters )
            : base( GuidList.guidAspectPackageCmdSet, commandID )
        {
            this.handler = new OpenWebBrowserMenuCommandHandler( url, campaign, queryStringParameters );
        }

        protected override bool VisitChildren( ChildVisitor visitor, object state )
            => visitor( this.handler, new ChildInfo( nameof(this.handler), typeof(OpenWebBrowserMenuCommandHandler), new RelationshipInfo( RelationshipKind.Default ) ), state );
    }
}

namespace PostSharp.VisualStudio.View.AspectExplorer
{
    public sealed partial class AspectExplorerOptionsMenuCommand
    {
        public AspectExplorerOptionsMenuCommand( uint commandID, ExecuteCommandHandler executeCommandHandler, GetCommandStatusHandler getCommandStatusCallback )
            : base( GuidList.guidAspectPackageCmdSet, commandID )
        {
            this.executeCommandHandler = executeCommandHandler;
            this.getCommandStatusCallback = getCommandStatusCallback;
            this.services = new ImportedServices();
        }
    }

    /// <summary>
    /// Copies the name of the declaration (or node) selected in the Aspect Explorer.
    /// </summary>
    public sealed partial class CopyNameMenuCommand
    {
        public CopyNameMenuCommand( AspectExplorerControl control ) : base( GuidList.guidAspectPackageCmdSet, 769 )
        {
            this.control = control;
            this.services = new ImportedServices();
        }
    }

    /// <summary>
    /// Goes to the declaration selected in the Aspect Explorer; enabled when the selection has a declaration to go to.
    /// </summary>
    public sealed partial class NavigateMenuCommand
    {
        public NavigateMenuCommand( AspectExplorerControl control ) : base( GuidList.guidAspectPackageCmdSet, 768 )
        {
            this.control = control;
            this.control.SelectionChanged += this.OnSelectionChanged;
        }
    }
}
