using System;

namespace PostSharp.Sdk.CodeModel.Collections
{

    /// <summary>
    /// Special type-strong collection of <see cref="ModuleDeclaration"/>s elements.
    /// </summary>
    [System.Diagnostics.DebuggerTypeProxy( typeof( PostSharp.Sdk.Collections.CollectionDebuggerTypeProxy ) )]
    [System.Diagnostics.DebuggerDisplay( "{GetType().Name}, Count={Count}" )]
    public sealed class ModuleDeclarationCollection : UniquelyNamedElementCollection<ModuleDeclaration>
    {
        /// <summary>
        /// Initializes a new <see cref="ModuleDeclarationCollection"/>.
        /// </summary>
        /// <param name="parent">Parent element, or <b>null</b>.</param>
        /// <param name="role">Role of the element with respect to its parent.</param>
        internal ModuleDeclarationCollection( Element parent, string role )
            : base( parent, role )
        {
        }

        /// <summary>
        /// Gets a value indicating whether lazy loading is available and active for this 
        /// object and its children.
        /// </summary>
        protected override bool IsLazyLoadingSupported
        {
            // Lazy loading is off for modules, so the collection holds only the modules that were
            // added to it.
            get { return false; }
            
        }

        /// <summary>
        /// If all collection elements are not loaded, it ensures that they are.
        /// </summary>
        protected override void DoLazyLoading()
        {
            // Lazy loading is unsupported here, so a request to load lazily is treated as an error
            // rather than silently doing nothing.
            throw new NotSupportedException();
        }
    }
}
