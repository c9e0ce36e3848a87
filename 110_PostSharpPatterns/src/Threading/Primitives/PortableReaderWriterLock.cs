/*
 * Declares a reader-writer lock type that holds no lock. Its Obsolete attribute has error set to
 * true, so any use fails to compile, and its members either throw or do nothing.
 */
namespace PostSharp.Patterns.Threading.Primitives {
    using System;
    using System.Threading;

    [Obsolete( "Use IThreadAware.ConcurrencyController.", true )]
    [PostSharp.Constraints.InternalAttribute( AttributeId = 627500528900944921L )]
    [PostSharp.Constraints.Internals.HasConstraintAttribute]
    public class PortableReaderWriterLock : IDisposable {
        public ReaderWriterLockSlim Lock {
            [PostSharp.Constraints.InternalAttribute( AttributeId = 627500528900944921L )]
            get {
                // Every read of Lock throws, so no ReaderWriterLockSlim is ever created or
                // returned.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Dispose has no work to do because the class holds no resources.
        /// </summary>
        [PostSharp.Constraints.InternalAttribute( AttributeId = 627500528900944921L )]
        public virtual void Dispose() {}

        [PostSharp.Constraints.InternalAttribute( AttributeId = 627500528900944921L )]
        public PortableReaderWriterLock() {}
    }
}
