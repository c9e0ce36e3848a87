namespace PostSharp.Sdk.CodeModel.Collections
{
    /// <summary>
    /// Special type-strong collection of <see cref="PermissionSetDeclaration"/> elements.
    /// </summary>
    [System.Diagnostics.DebuggerTypeProxy( typeof( PostSharp.Sdk.Collections.CollectionDebuggerTypeProxy ) )]
    [System.Diagnostics.DebuggerDisplay( "{GetType().Name}, Count={Count}" )]
    public sealed class PermissionSetDeclarationCollection : TokenOrderedDeclarationCollection<PermissionSetDeclaration>
    {

        /// <summary>
        /// Initializes a new <see cref="PermissionSetDeclarationCollection"/>.
        /// </summary>
        /// <param name="parent">Parent element, or <b>null</b>.</param>
        /// <param name="role">Role of the element with respect to its parent.</param>
        internal PermissionSetDeclarationCollection( Declaration parent, string role )
            : base( parent, role )
        {
        }

        /// <summary>
        /// Gets a value indicating whether the collection is sensitive to emit order, i.e. metadata tokens
        /// are relevant for the serialized layout and cannot be changed.
        /// </summary>
        protected override bool RequiresEmitOrdering
        {
            // Returning false means this collection is not sensitive to emit order, so the
            // serialized layout does not fix its metadata tokens.
            get { return false; }
        }

        /// <summary>
        /// Writes all permission sets of the collection to a <see cref="DescriptionWriter"/>.
        /// </summary>
        /// <param name="writer">The writer.</param>
        internal void WriteAll( DescriptionWriter writer )
        {
            // Each permission set writes itself, in the collection's enumeration order.
            foreach ( PermissionSetDeclaration permissionSet in this )
            {
                permissionSet.ktv( writer );
            }
        }

        /// <summary>
        /// Gets a value indicating whether the lazy loading is active on this collection.
        /// </summary>
        protected override bool IsLazyLoadingSupported
        {
            get
            {
                // Lazy loading is on here, so elements can be brought in through DoLazyLoading
                // from the owner's module rather than all at once.
                return true;
            }
        }

        /// <summary>
        /// If all collection elements are not loaded, it ensures that they are.
        /// </summary>
        protected override void DoLazyLoading()
        {
            // The owner must implement ISecurable, or this cast throws InvalidCastException. The
            // owner is also the argument for the import.
            ISecurable securable = (ISecurable) this.Owner;
            securable.Module.GetModuleReader().ImportPermissionSets( securable );
        }
    }
}
