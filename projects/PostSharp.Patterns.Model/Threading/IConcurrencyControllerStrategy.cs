namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// The part of a concurrency controller that suspends, resumes and releases the access held by a
    /// <see cref="ConcurrentAccessToken"/>.
    /// </summary>
    [ExplicitCrossPackageInternal]
    internal interface IConcurrencyControllerStrategy
    {
        void Resume( ref ConcurrentAccessToken token );

        void Suspend( ref ConcurrentAccessToken token );

        void Release( ref ConcurrentAccessToken token );

        ConcurrentAccessAwaiter ResumeAsync( ConcurrentAccessToken token );

        ConcurrentAccessAwaiter SuspendAsync( ConcurrentAccessToken token );

        ConcurrentAccessAwaiter ReleaseAsync( ConcurrentAccessToken token );
    }
}
