/*
 * Wrapping advices that report no advice at all: both exception type lists are null, every
 * Has…Advice flag is false, and every Implement…Advice method throws NotSupportedException. One
 * shared instance serves both the state-machine and the plain method-body interfaces.
 */
#region Using Directives

using System;
using PostSharp.Sdk.AspectWeaver.MethodBodyWrapping;
using PostSharp.Sdk.CodeModel;

#endregion

internal sealed class NoOpMethodBodyWrappingAdvices : IStateMachineWrappingAdvices, IMethodBodyWrappingAdvices
{
    #region Fields

    public static readonly NoOpMethodBodyWrappingAdvices Instance = new NoOpMethodBodyWrappingAdvices();

    #endregion

    #region Constructors

    /// <summary>
    /// Being private, the constructor leaves Instance as the only object of this class, so callers
    /// share that one value.
    /// </summary>
    private NoOpMethodBodyWrappingAdvices()
    {
    }

    #endregion

    #region Properties

    public ITypeSignature[] ExceptionAdviceTypes
    {
        // Returns null rather than an empty array, so a reader of this list must handle null.
        // ExceptionFilterAdviceTypes below does the same.
        get { return null; }
    }

    public ITypeSignature[] ExceptionFilterAdviceTypes
    {
        get { return null; }
    }

    public bool HasOnExitAdvice
    {
        // Each Has…Advice property here and below returns false, so the advice set declares
        // nothing to weave.
        get { return false; }
    }

    public bool HasOnSuccessAdvice
    {
        get { return false; }
    }

    public bool HasOnEntryAdvice
    {
        get { return false; }
    }

    public bool HasOnResumeAdvice
    {
        get { return false; }
    }

    public bool HasOnYieldAdvice
    {
        get { return false; }
    }

    #endregion

    #region Methods

    /// <summary>
    /// This method and every Implement…Advice method after it throw NotSupportedException, so a
    /// call to any of them fails instead of emitting code.
    /// </summary>
    public void ImplementOnExceptionAdvice(MethodBodyWrappingAdviseContext context)
    {
        throw new NotSupportedException();
    }

    public void ImplementOnExceptionFilterAdvice(MethodBodyWrappingAdviseContext context)
    {
        throw new NotSupportedException();
    }

    public void ImplementOnExitAdvice(MethodBodyWrappingAdviseContext context)
    {
        throw new NotSupportedException();
    }

    public void ImplementOnSuccessAdvice(MethodBodyWrappingAdviseContext context)
    {
        throw new NotSupportedException();
    }

    public void ImplementOnEntryAdvice(MethodBodyWrappingAdviseContext context)
    {
        throw new NotSupportedException();
    }

    public void ImplementOnResumeAdvice(MethodBodyWrappingAdviseContext context)
    {
        throw new NotSupportedException();
    }

    public void ImplementOnYieldAdvice(MethodBodyWrappingAdviseContext context)
    {
        throw new NotSupportedException();
    }

    #endregion
}
