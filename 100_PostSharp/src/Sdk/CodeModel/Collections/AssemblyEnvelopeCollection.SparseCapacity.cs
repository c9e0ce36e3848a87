/*
 * Holds assembly envelopes as a non-uniquely named collection created with sparse capacity, and it
 * does not support lazy loading.
 */
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;
using System;
using System.Diagnostics;

namespace PostSharp.Sdk.CodeModel.Collections
{
    [DebuggerDisplay("{GetType().Name}, Count={Count}")]
    public sealed class AssemblyEnvelopeCollection : NonUniquelyNamedElementCollection<AssemblyEnvelope>
    {
        internal AssemblyEnvelopeCollection(Element parent, string role) : base(parent, role, sparseCapacity: true) { }

        protected override bool IsLazyLoadingSupported => false;

        /// <summary>
        /// Throws NotSupportedException, in line with the false flag above, so this collection has
        /// no lazy-load path.
        /// </summary>
        protected override void DoLazyLoading()
        {
            throw new NotSupportedException();
        }
    }
}
