using System;
using System.Reflection;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Diagnostics.Custom.Messages;
using PostSharp.Reflection;
using Validation;
namespace PostSharp.Patterns.Caching;

public static partial class CachingServices
{
  public static partial class Invalidation
  {
    /// <summary>
    /// Recaches a method having three arguments and returning a value, asynchronously.
    /// </summary>
    /// <typeparam name="TReturn">Return type of the method.</typeparam>
    /// <typeparam name="TParam1">Type of the first argument of the method.</typeparam>
    /// <typeparam name="TParam2">Type of the second argument of the method.</typeparam>
    /// <typeparam name="TParam3">Type of the third argument of the method.</typeparam>
    public static async Task<TReturn> RecacheAsync<TReturn, TParam1, TParam2, TParam3>(Func<TParam1, TParam2, TParam3, Task<TReturn>> method, TParam1 arg1, TParam2 arg2, TParam3 arg3)
    {
      Exception validationException = AwaitInstrumentationSites.ParameterValidator3.ValidateValueObject(method, nameof(method), LocationKind.Parameter, LocationValidationContext.InputValue);
      if (validationException != null)
      {
        throw validationException;
      }

      LogActivity<SemanticMessage<MethodInfo>> activity = defaultLogger.Default.OpenActivity(SemanticMessageBuilder.Semantic("Recache", ("Method", method.Method)));
      try
      {
        TReturn result;
        using (OpenRecacheContext(method, new object[] {arg1, arg2, arg3}))
        {
          result = await method(arg1, arg2, arg3);
        }
        activity.SetSuccess();
        return result;
      }
      catch (Exception ex)
      {
        activity.SetException(ex);
        throw;
      }
      finally
      {
        activity.Dispose();
      }
    }

    /// <summary>
    /// Recaches a method having four arguments and returning a value, asynchronously.
    /// </summary>
    /// <typeparam name="TReturn">Return type of the method.</typeparam>
    /// <typeparam name="TParam1">Type of the first argument of the method.</typeparam>
    /// <typeparam name="TParam2">Type of the second argument of the method.</typeparam>
    /// <typeparam name="TParam3">Type of the third argument of the method.</typeparam>
    /// <typeparam name="TParam4">Type of the fourth argument of the method.</typeparam>
    public static async Task<TReturn> RecacheAsync<TReturn, TParam1, TParam2, TParam3, TParam4>(Func<TParam1, TParam2, TParam3, TParam4, Task<TReturn>> method, TParam1 arg1, TParam2 arg2, TParam3 arg3, TParam4 arg4)
    {
      Exception validationException = AwaitInstrumentationSites.ParameterValidator4.ValidateValueObject(method, nameof(method), LocationKind.Parameter, LocationValidationContext.InputValue);
      if (validationException != null)
      {
        throw validationException;
      }

      LogActivity<SemanticMessage<MethodInfo>> activity = defaultLogger.Default.OpenActivity(SemanticMessageBuilder.Semantic("Recache", ("Method", method.Method)));
      try
      {
        TReturn result;
        using (OpenRecacheContext(method, new object[] {arg1, arg2, arg3, arg4}))
        {
          result = await method(arg1, arg2, arg3, arg4);
        }
        activity.SetSuccess();
        return result;
      }
      catch (Exception ex)
      {
        activity.SetException(ex);
        throw;
      }
      finally
      {
        activity.Dispose();
      }
    }

    /// <summary>
    /// Recaches a method having five arguments and returning a value, asynchronously.
    /// </summary>
    /// <typeparam name="TReturn">Return type of the method.</typeparam>
    /// <typeparam name="TParam1">Type of the first argument of the method.</typeparam>
    /// <typeparam name="TParam2">Type of the second argument of the method.</typeparam>
    /// <typeparam name="TParam3">Type of the third argument of the method.</typeparam>
    /// <typeparam name="TParam4">Type of the fourth argument of the method.</typeparam>
    /// <typeparam name="TParam5">Type of the fifth argument of the method.</typeparam>
    public static async Task<TReturn> RecacheAsync<TReturn, TParam1, TParam2, TParam3, TParam4, TParam5>(Func<TParam1, TParam2, TParam3, TParam4, TParam5, Task<TReturn>> method, TParam1 arg1, TParam2 arg2, TParam3 arg3, TParam4 arg4, TParam5 arg5)
    {
      Exception validationException = AwaitInstrumentationSites.ParameterValidator5.ValidateValueObject(method, nameof(method), LocationKind.Parameter, LocationValidationContext.InputValue);
      if (validationException != null)
      {
        throw validationException;
      }

      LogActivity<SemanticMessage<MethodInfo>> activity = defaultLogger.Default.OpenActivity(SemanticMessageBuilder.Semantic("Recache", ("Method", method.Method)));
      try
      {
        TReturn result;
        using (OpenRecacheContext(method, new object[] {arg1, arg2, arg3, arg4, arg5}))
        {
          result = await method(arg1, arg2, arg3, arg4, arg5);
        }
        activity.SetSuccess();
        return result;
      }
      catch (Exception ex)
      {
        activity.SetException(ex);
        throw;
      }
      finally
      {
        activity.Dispose();
      }
    }

    /// <summary>
    /// Recaches a method having six arguments and returning a value, asynchronously.
    /// </summary>
    /// <typeparam name="TReturn">Return type of the method.</typeparam>
    /// <typeparam name="TParam1">Type of the first argument of the method.</typeparam>
    /// <typeparam name="TParam2">Type of the second argument of the method.</typeparam>
    /// <typeparam name="TParam3">Type of the third argument of the method.</typeparam>
    /// <typeparam name="TParam4">Type of the fourth argument of the method.</typeparam>
    /// <typeparam name="TParam5">Type of the fifth argument of the method.</typeparam>
    /// <typeparam name="TParam6">Type of the sixth argument of the method.</typeparam>
    public static async Task<TReturn> RecacheAsync<TReturn, TParam1, TParam2, TParam3, TParam4, TParam5, TParam6>(Func<TParam1, TParam2, TParam3, TParam4, TParam5, TParam6, Task<TReturn>> method, TParam1 arg1, TParam2 arg2, TParam3 arg3, TParam4 arg4, TParam5 arg5, TParam6 arg6)
    {
      Exception validationException = AwaitInstrumentationSites.ParameterValidator6.ValidateValueObject(method, nameof(method), LocationKind.Parameter, LocationValidationContext.InputValue);
      if (validationException != null)
      {
        throw validationException;
      }

      LogActivity<SemanticMessage<MethodInfo>> activity = defaultLogger.Default.OpenActivity(SemanticMessageBuilder.Semantic("Recache", ("Method", method.Method)));
      try
      {
        TReturn result;
        using (OpenRecacheContext(method, new object[] {arg1, arg2, arg3, arg4, arg5, arg6}))
        {
          result = await method(arg1, arg2, arg3, arg4, arg5, arg6);
        }
        activity.SetSuccess();
        return result;
      }
      catch (Exception ex)
      {
        activity.SetException(ex);
        throw;
      }
      finally
      {
        activity.Dispose();
      }
    }
  }
}
