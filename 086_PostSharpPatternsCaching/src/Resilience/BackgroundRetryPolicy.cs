using System;

namespace PostSharp.Patterns.Caching.Resilience;

/// <summary>
/// A <see cref="T:PostSharp.Patterns.Caching.Resilience.RetryPolicy" /> that operates in background methods like eviction or invalidation. Regarding
/// <see langword="Task.Delay"/>, it implements an exponential back ok with randomization.
/// </summary>
public class BackgroundRetryPolicy : RetryPolicy
{
    public BackgroundRetryPolicy() => this.BaseDelay = TimeSpan.FromMilliseconds(250.0);
}
