using PostSharp.Constraints;
using PostSharp.Patterns.Model;
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Threading
{
    [InternalImplement]
    public interface IConcurrencyController
    {
        /// <summary>
        /// Determines whether the current object can be accessed in writing mode by several threads.
        /// </summary>
        bool IsSharable { get; }

        /// <summary>
        /// Determines whether the current object is read only, in which case it can be accessed
        /// by several threads in <see cref="ObjectAccessLevel.Read"/> mode simultaneously, but not in
        /// <see cref="ObjectAccessLevel.Write"/> mode.
        /// </summary>
        bool IsReadOnly { get; }

        void AcquireAccess( ObjectAccessLevel objectAccessLevel, ref ConcurrentAccessToken concurrencyAccessToken );

        ConcurrentAccessAwaiter AcquireAccessAsync( ObjectAccessLevel objectAccessLevel );

        bool CheckAccess( ObjectAccessLevel objectAccessLevel );

        void RequireAccess( ObjectAccessLevel objectAccessLevel );

        ThreadingModel ThreadingModel { get; }
    }


}
