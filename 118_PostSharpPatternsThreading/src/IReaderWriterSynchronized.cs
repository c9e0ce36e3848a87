/*
 * Exposes a PortableReaderWriterLock through Lock; marked obsolete as an error, so any use fails
 * to compile.
 */
using System;
using PostSharp.Patterns.Threading.Primitives;

namespace PostSharp.Patterns.Threading
{
    [Obsolete( "Use IThreadAware.ConcurrencyController.", true )]
    public interface IReaderWriterSynchronized
    {
        PortableReaderWriterLock Lock { get; }
    }
}
