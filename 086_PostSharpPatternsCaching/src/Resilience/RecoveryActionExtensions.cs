namespace PostSharp.Patterns.Caching.Resilience;

/// <summary>
/// Adds extension methods to <see cref="!:RecoveryAction" />.
/// </summary>
public static class RecoveryActionExtensions
{
    /// <summary>
    /// Gets a simplified representation of a <see cref="T:PostSharp.Patterns.Caching.Resilience.RecoveryAction" /> value, suitable for logging and messaging.
    /// </summary>
    /// <param name="recoveryAction">The recovery action.</param>
    public static string ToDisplayString(this RecoveryAction recoveryAction) => recoveryAction == RecoveryAction.Default ? "Swallow" : recoveryAction.ToString();
}
