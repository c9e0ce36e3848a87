namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// A component that is called when a child is attached or detached from a parent.
    /// </summary>
    public interface IAttacher
    {
        object GetNode( object state );

        void OnChildAttached( object state, object parent, object child, ChildInfo childInfo );

        void OnChildDetached( object state, object parent, object child, ChildInfo childInfo );

        object AttachChild( object state, object child, ChildInfo childInfo );

        object DetachChild( object state, object child, ChildInfo childInfo );
    }
}
