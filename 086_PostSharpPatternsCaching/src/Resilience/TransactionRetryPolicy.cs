namespace PostSharp.Patterns.Caching.Resilience;

/// <summary>
/// A <see cref="T:PostSharp.Patterns.Caching.Resilience.RetryPolicy" /> that operates in transaction methods like get or set. Regarding
/// <see langword="Task.Delay"/>, it implements an exponential back ok with randomization.
/// </summary>
public class TransactionRetryPolicy : RetryPolicy
{
    public TransactionRetryPolicy()
    {
      this.NoDelayAttempts = 2;
      this.MaxAttempts = 8;
    }
}
