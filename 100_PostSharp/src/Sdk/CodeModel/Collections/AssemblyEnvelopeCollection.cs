using System.Diagnostics;

namespace PostSharp.Sdk.CodeModel.Collections
{
    /// <summary>
    /// A collection of <see cref="AssemblyEnvelope"/>.
    /// </summary>
    /// <seealso cref="AssemblyEnvelope"/>
    /// <seealso cref="Archive"/>
    [DebuggerDisplay("{GetType().Name}, Count={Count}")]
    public sealed class AssemblyEnvelopeCollection : NonUniquelyNamedElementCollection<AssemblyEnvelope>
    {
        // <summary>
        // Initializes a new instance of the <see cref="AssemblyEnvelopeCollection"/> class.
        // </summary>
        // <param name="parent">An <see cref="Element"/> that will own the collection, which is typically an
        // instance of <see cref="Archive"/>.</param>
        // <param name="role">Role of this collection in the parent element. For instance,
        // <see cref="CodeModelRoles.AssemblyEnvelopes"/> when the collection belongs to an <see cref="Archive"/>.
        // The value is used for debugging purpooses only, and does not influence semantic or emit.</param>
        internal AssemblyEnvelopeCollection( Element parent, string role )
            : base(parent, role, true)
        { }

        /// <summary>
        /// Gets a boolean value indicating whether this collection is lazily initialized from metadata.
        /// </summary>
        protected override bool IsLazyLoadingSupported => false;

        /// <summary>
        /// Lazily initializes the collection from metadata.
        /// </summary>
        protected override void DoLazyLoading() => throw new System.NotSupportedException();
    }
}
