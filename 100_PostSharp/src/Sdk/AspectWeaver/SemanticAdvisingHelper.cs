/*
 * Decides whether an aspect on a method should treat it semantically, as an iterator, async or
 * awaitable method, and which state machine transformation to apply. The constructor resolves the
 * enumerable, enumerator and task type references from the module cache once, and the
 * classification methods compare a method's return type and parameters against them.
 * ShouldApplyToStateMachine combines the requested advised-method flags with the state machine
 * info. GetTransformationKind turns that decision into an internal transformation kind, which the
 * extension class maps to the public enum.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Sdk.AspectWeaver.MethodBodyWrapping;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Extensibility.Compilers;
using StateMachineKind = PostSharp.Reflection.StateMachineKind;

namespace PostSharp.Sdk.AspectWeaver;

internal class SemanticAdvisingHelper
{
    /// <summary>
    /// Generic references are open definitions, so they are compared with the GenericDefinition of
    /// a constructed return type rather than with the return type itself.
    /// </summary>
    private readonly ITypeSignature genericIEnumerableType;
    private readonly ITypeSignature genericIEnumeratorType;
    private readonly ITypeSignature nonGenericIEnumerableType;
    private readonly ITypeSignature nonGenericIEnumeratorType;
    private readonly ITypeSignature taskType;
    private readonly ITypeSignature taskGenericType;

    public SemanticAdvisingHelper( ModuleDeclaration module )
    {
        this.genericIEnumerableType = module.Cache.GetType( typeof(System.Collections.Generic.IEnumerable<>) );
        this.genericIEnumeratorType = module.Cache.GetType( typeof(System.Collections.Generic.IEnumerator<>) );
        this.nonGenericIEnumerableType = module.Cache.GetType( typeof(System.Collections.IEnumerable) );
        this.nonGenericIEnumeratorType = module.Cache.GetType( typeof(System.Collections.IEnumerator) );
        // The task lookups do not throw, so either field may be null; IsSupportedAsyncLikeMethod
        // then returns false for every method.
        this.taskType = module.Cache.GetType( typeof(Task), BindingOptions.DontThrowException );
        this.taskGenericType = module.Cache.GetType( typeof(Task<>), BindingOptions.DontThrowException );
        // The async state machine transformation needs the TaskAwaiter class.
        this.IsAsyncSupported = module.Cache.GetType( typeof(TaskAwaiter), BindingOptions.DontThrowException ) != null;
    }

    /// <summary>
    /// Set only in the constructor: true when TaskAwaiter resolves in the module, and checked
    /// before a new async state machine is created.
    /// </summary>
    public bool IsAsyncSupported { get; }


    /// <summary>
    /// The three state machine kinds count only when the target is the state machine's public
    /// method; the return-type checks below apply to any target. Example: flags holding only
    /// ReturnsEnumerable, on a plain method returning IEnumerable&lt;int&gt;, give true through the
    /// second block.
    /// </summary>
    public bool ShouldApplyToStateMachine( MethodDefDeclaration transformationTarget, SemanticallyAdvisedMethodKinds semanticallyAdvisedMethods,
        StateMachineInfo stateMachineInfo )
    {

        if ( transformationTarget == stateMachineInfo.PublicMethod )
        {
            if ( stateMachineInfo.Kind == StateMachineKind.Async && IncludesOneOf( semanticallyAdvisedMethods, SemanticallyAdvisedMethodKinds.Async ) )
                return true;

            if ( stateMachineInfo.Kind == StateMachineKind.AsyncIterator && IncludesOneOf( semanticallyAdvisedMethods, SemanticallyAdvisedMethodKinds.AsyncIterator ) )
                return true;

            if ( stateMachineInfo.Kind == StateMachineKind.Iterator && IncludesOneOf( semanticallyAdvisedMethods, SemanticallyAdvisedMethodKinds.Iterator ) )
                return true;
        }



        if ( IncludesOneOf( semanticallyAdvisedMethods, SemanticallyAdvisedMethodKinds.ReturnsEnumerable ) && this.IsEnumerableMethod( transformationTarget ) )
            return true;

        // ReturnsAwaitable accepts Task or Task<T> with no pointer parameters, or any return type
        // whose definition has a GetAwaiter method.
        if ( IncludesOneOf( semanticallyAdvisedMethods, SemanticallyAdvisedMethodKinds.ReturnsAwaitable ) )
        {
            if ( this.IsSupportedAsyncLikeMethod( transformationTarget ) || this.IsAwaitableMethod( transformationTarget ) )
                return true;
        }

        return false;
    }

    public bool IsEnumerableMethod( MethodDefDeclaration method )
    {
        // A constructed generic type is matched by its definition, so IEnumerator<string> matches;
        // any other type must match the non-generic interface exactly.
        ITypeSignature returnType = method.ReturnParameter.ParameterType.GetNakedType( TypeNakingOptions.Default );

        if ( returnType is GenericTypeInstanceTypeSignature generic )
        {
            return generic.GenericDefinition.MatchesReference( this.genericIEnumerableType )
                || generic.GenericDefinition.MatchesReference( this.genericIEnumeratorType );
        }
        else
        {
            return returnType.MatchesReference( this.nonGenericIEnumerableType )
                || returnType.MatchesReference( this.nonGenericIEnumeratorType );
        }
    }

    public bool IsSupportedAsyncLikeMethod( MethodDefDeclaration method )
    {
        if ( this.taskType == null || this.taskGenericType == null )
        {
            // the framework version is old that has no concept of awaitable so the async-like
            // methods can not be supported. 
            return false;
        }

        // Any parameter that IsPointer(true) reports rules the method out before its return type
        // is considered.
        if ( this.HasRefParameters( method ) )
        {
            // this is not async like method for us. 
            return false;
        }


        // True for Task itself or for any instance of Task<>, such as Task<int>; other generic
        // instances fail the definition check.
        ITypeSignature returnType = method.ReturnParameter.ParameterType.GetNakedType( TypeNakingOptions.IgnoreModifiers );
        return returnType.MatchesReference( this.taskType ) ||
               returnType.IsGenericInstance && ((GenericTypeInstanceTypeSignature) returnType).GenericDefinition.MatchesReference( this.taskGenericType );
    }

    public bool IsAwaitableMethod( MethodDefDeclaration method )
    {
        ITypeSignature t = method.ReturnParameter.ParameterType.GetNakedType( TypeNakingOptions.Default | TypeNakingOptions.IgnoreCustomModifiers | TypeNakingOptions.IgnoreManagedPointers );
        // A return type that is a generic parameter, such as T, has no definition to search, so it
        // is not treated as awaitable.
        if ( t.TypeSignatureElementKind == TypeSignatureElementKind.GenericParameterReference )
        {
            return false;
        }

        var typeDefinition = t.GetTypeDefinition( BindingOptions.Default );

        // Only a method named GetAwaiter on the type definition counts; its signature and
        // extension methods are not examined.
        return typeDefinition.Methods.GetOneByName( "GetAwaiter" ) != null;
    }

    /// <summary>
    /// True when any bit of wantedFlag is also set in flags, so a combined mask matches if one of
    /// its kinds is requested.
    /// </summary>
    private static bool IncludesOneOf( SemanticallyAdvisedMethodKinds flags, SemanticallyAdvisedMethodKinds wantedFlag )
    {
        return (flags & wantedFlag) != 0;
    }

    /// <summary>
    /// Same test as IsEnumerableMethod but rejects methods with pointer parameters, as required
    /// before a new iterator state machine is created.
    /// </summary>
    public bool IsSupportedEnumerableMethod( MethodDefDeclaration method )
    {
        if ( this.HasRefParameters( method ) )
            return false;

        return this.IsEnumerableMethod( method );
    }

    private bool HasRefParameters( MethodDefDeclaration method )
    {
        // Stops at the first parameter that IsPointer(true) reports; a method with no parameters
        // returns false.
        for ( int i = 0; i < method.Parameters.Count; i++ )
        {
            if ( method.Parameters[i].ParameterType.IsPointer( true ) )
                return true;
        }

        return false;
    }
   

    /// <summary>
    /// Priority order: modify an existing state machine when the target is its public method, else
    /// create an async state machine for Task-returning methods when TaskAwaiter exists, else an
    /// iterator state machine for enumerable-returning methods. Example: applyToStateMachine true,
    /// Kind None, a method returning Task&lt;int&gt; with no pointer parameters and async supported
    /// gives CreateNewAsyncStateMachine.
    /// </summary>
    public StateMachineTransformationKindInternal GetTransformationKind( bool applyToStateMachine, StateMachineInfo stateMachineInfo, MethodDefDeclaration targetMethod,
                                                                  UnsupportedTargetAction unsupportedTargetAction, bool isAsyncIteratorSupported )
    {
        if ( applyToStateMachine )
        {
            // An async iterator the caller cannot handle is refused under Fail; under any other
            // action it falls through to the creation checks below instead of being modified.
            if ( stateMachineInfo.Kind == StateMachineKind.AsyncIterator
                 && stateMachineInfo.PublicMethod == targetMethod
                 && !isAsyncIteratorSupported )
            {
                if ( unsupportedTargetAction == UnsupportedTargetAction.Fail )
                    return StateMachineTransformationKindInternal.DoNotTransform;

                // continue
            }
            else if ( stateMachineInfo.Kind != StateMachineKind.None
                 && stateMachineInfo.PublicMethod == targetMethod )
            {
                return StateMachineTransformationKindInternal.ModifyExistingStateMachine;
            }
        }



        if ( applyToStateMachine )
        {
            if ( this.IsSupportedAsyncLikeMethod( targetMethod ) && this.IsAsyncSupported )
            {
                return StateMachineTransformationKindInternal.CreateNewAsyncStateMachine;
            }

            if ( this.IsSupportedEnumerableMethod( targetMethod ) )
            {
                return StateMachineTransformationKindInternal.CreateNewIteratorStateMachine;
            }

            // No transformation fitted; Fail refuses the target, while any other action falls back
            // to non-semantic weaving.
            if ( unsupportedTargetAction == UnsupportedTargetAction.Fail )
            {
                return StateMachineTransformationKindInternal.DoNotTransform;
            }
        }

        // Also reached whenever applyToStateMachine is false, whatever the method's kind.
        return StateMachineTransformationKindInternal.NonSemanticTransformation;
    }
}

/// <summary>
/// Converts a <see cref="StateMachineTransformationKindInternal"/> to the corresponding <see cref="StateMachineTransformationKind"/>.
/// </summary>
internal static class StateMachineTransformationKindExtensions
{
    /// <summary>
    /// DoNotTransform and NonSemanticTransformation both map to None, so callers of the public enum
    /// cannot tell a refused target from non-semantic weaving.
    /// </summary>
    public static StateMachineTransformationKind TransformToObsoleteKind( this StateMachineTransformationKindInternal transformationKind2 )
    {
        switch ( transformationKind2 )
        {
            case StateMachineTransformationKindInternal.DoNotTransform:
            case StateMachineTransformationKindInternal.NonSemanticTransformation:
                return StateMachineTransformationKind.None;

            case StateMachineTransformationKindInternal.ModifyExistingStateMachine:
                return StateMachineTransformationKind.ModifyStateMachine;

            case StateMachineTransformationKindInternal.CreateNewAsyncStateMachine:
                return StateMachineTransformationKind.CreateAsyncStateMachine;

            case StateMachineTransformationKindInternal.CreateNewIteratorStateMachine:
                return StateMachineTransformationKind.CreateIteratorStateMachine;

            default:
                // Any value not listed above throws rather than being mapped to a default kind.
                throw new Exception("This transformation kind translation was not implemented.");
        }
    }

}
