/*
 * Default exception policy that picks a recovery action from the kind of cache operation that
 * failed. It then picks a log level from that action and logs the exception through the logger
 * carried by the ExceptionInfo. The action is returned as an already completed ValueTask.
 */
using PostSharp.Patterns.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Patterns.Caching.Resilience;

/// <summary>
/// A formalization of the default recovery strategy implemented by Caching Framework, which was the one prior to introduction of <see cref="T:PostSharp.Patterns.Caching.Resilience.IExceptionHandlingPolicy" />.
/// This policy can be used in combination with <see cref="T:PostSharp.Patterns.Caching.Resilience.RetryingCache`1" /> to emulate the default
/// behavior.
/// </summary>
public class DefaultExceptionHandlingPolicy : IExceptionHandlingPolicy
{
    /// <inheritdoc />
    public virtual ValueTask<RecoveryAction> OnExceptionAsync(
      ExceptionInfo exceptionInfo,
      CancellationToken cancellationToken)
    {
      RecoveryAction recoveryAction;
      // GetItem and ContainsDependency map to Default, SetItem and RemoveItem to
      // RemoveItemInBackground, InvalidateDependency to InvalidateDependencyInBackground, and
      // Collect and CleanUp to Rethrow.
      switch (exceptionInfo.OperationKind)
      {
        case OperationKind.GetItem:
          recoveryAction = RecoveryAction.Default;
          break;
        case OperationKind.SetItem:
          recoveryAction = RecoveryAction.RemoveItemInBackground;
          break;
        case OperationKind.RemoveItem:
          recoveryAction = RecoveryAction.RemoveItemInBackground;
          break;
        case OperationKind.InvalidateDependency:
          recoveryAction = RecoveryAction.InvalidateDependencyInBackground;
          break;
        case OperationKind.Collect:
          recoveryAction = RecoveryAction.Rethrow;
          break;
        case OperationKind.CleanUp:
          recoveryAction = RecoveryAction.Rethrow;
          break;
        case OperationKind.ContainsDependency:
          recoveryAction = RecoveryAction.Default;
          break;
        // Any other OperationKind value also gets Default.
        default:
          recoveryAction = RecoveryAction.Default;
          break;
      }
      LogLevel logLevel;
      // Rethrow and any action not listed are logged as errors; Default and the two background
      // actions are logged as warnings.
      switch (recoveryAction)
      {
        case RecoveryAction.Default:
          logLevel = LogLevel.Warning;
          break;
        case RecoveryAction.Rethrow:
          logLevel = LogLevel.Error;
          break;
        case RecoveryAction.InvalidateDependencyInBackground:
          logLevel = LogLevel.Warning;
          break;
        case RecoveryAction.RemoveItemInBackground:
          logLevel = LogLevel.Warning;
          break;
        default:
          logLevel = LogLevel.Error;
          break;
      }
      // ToDisplayString shows Default as Swallow; a failed SetItem, for example, logs a warning
      // ending in "Recovery action: RemoveItemInBackground."
      exceptionInfo.Logger.WriteException(logLevel, exceptionInfo.Exception, "An exception was thrown for operation {Kind} with key '{Key}'. Recovery action: {Recovery}.", exceptionInfo.OperationKind, exceptionInfo.Key, recoveryAction.ToDisplayString());
      return new ValueTask<RecoveryAction>(recoveryAction);
    }
}
