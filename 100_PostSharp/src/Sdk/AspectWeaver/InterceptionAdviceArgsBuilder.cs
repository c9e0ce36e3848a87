/*
 * Emits IL that builds or reuses an interception advice-args object in a local, and later emits IL
 * that undoes its effects; subclasses supply the setter for the reflection object.
 * EmitStoreAdviceArgsToLocal either constructs the args object or fills the local from the method
 * mapping's context. It saves the args' previous binding into a local and then sets the binding
 * field to a static singleton value. EmitRestoreAdviceArgs is emitted after the advice call: it
 * copies by-ref arguments and a value-type instance back and writes the saved binding back into
 * the field. When a flag local exists, its run-time value picks between those two restore paths.
 * PointcutMatch pairs a matched declaration with an option to skip it.
 */
#region Using Directives

using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using System;

#endregion

namespace PostSharp.Sdk.AspectWeaver;

public abstract class InterceptionAdviceArgsBuilder : AdviceArgsBuilder
{
    /// <summary>
    /// Context item that marks the reflection object as available in a method mapping; whether the
    /// current mapping has it decides where the setter call is emitted.
    /// </summary>
    private readonly MethodMappingContextItem reflectionObjectContextItem;
    /// <summary>
    /// Context item through which the advice-args local is shared between method mappings, so later
    /// code can pick up the same args object instead of constructing another.
    /// </summary>
    private readonly MethodMappingContextItem adviseArgsContextItem;

    private protected InterceptionAdviceArgsBuilder( AspectWeaverTask task, ReflectionObjectBuilder reflectionObjectBuilder,
        MethodMappingContextItem reflectionObjectContextItem, MethodMappingContextItem adviseArgsContextItem )
        : base( task, reflectionObjectBuilder )
    {
        this.reflectionObjectContextItem = reflectionObjectContextItem;
        this.adviseArgsContextItem = adviseArgsContextItem;
    }

    /// <summary>
    /// Overload for callers that do not need the flag local: the one it passes is discarded, and no
    /// extra constructor arguments are loaded.
    /// </summary>
    public void EmitStoreAdviceArgsToLocal( AspectWeaverInstance aspectWeaverInstance, InstructionWriter instructionWriter,
        ArgumentsWriter argumentsWriter, MethodMappingWriter methodMappingWriter,
        MethodMapping? bindingMethodMapping,
        bool requiresReflectionObject, bool requiresDeclarationIdentifier,
        MetadataDeclaration targetMember,
        MetadataDeclaration? originalTargetMember,
        IType targetType,
        ref ILocalStorage? adviseArgsVariable, LocalVariableSymbol oldBindingVariable,
        IMethod adviceArgsConstructor, IField? adviceArgsBindingField, IField? singletonBindingField
    )
    {
        ILocalStorage? loadedFromContextVariable = null;

        this.EmitStoreAdviceArgsToLocal(
            aspectWeaverInstance, instructionWriter, argumentsWriter, methodMappingWriter,
            bindingMethodMapping, requiresReflectionObject, requiresDeclarationIdentifier, targetMember,
            originalTargetMember, targetType,
            ref adviseArgsVariable, ref loadedFromContextVariable, oldBindingVariable,
            adviceArgsConstructor,
            adviceArgsBindingField, singletonBindingField, null
        );
    }

    /// <summary>
    /// Leaves the args object in adviseArgsVariable with its binding field set to the singleton
    /// binding, and records the previous binding in oldBindingVariable so EmitRestoreAdviceArgs can
    /// put it back.
    /// </summary>
    public void EmitStoreAdviceArgsToLocal( AspectWeaverInstance aspectWeaverInstance, InstructionWriter instructionWriter,
        ArgumentsWriter argumentsWriter, MethodMappingWriter methodMappingWriter,
        MethodMapping? bindingMethodMapping,
        bool requiresReflectionObject, bool requiresDeclarationIdentifier,
        MetadataDeclaration targetMember,
        MetadataDeclaration? originalTargetMember,
        IType targetType,
        ref ILocalStorage? adviseArgsVariable, ref ILocalStorage? loadedFromContextVariable, LocalVariableSymbol oldBindingVariable,
        IMethod adviceArgsConstructor, IField? adviceArgsBindingField, IField? singletonBindingField,
        Action<InstructionWriter>? loadAdditionalConstructorParametersAction )
    {
        // When to emit the reflection-object setter call: not at all, only inside the construction
        // branch, or after the conditional store so it runs whether the args were constructed or
        // taken from context.
        const int loadNone = 0;
        const int loadWhenCreated = 1;
        const int loadAfterStore = 2;

        ITypeSignature declaringType = adviceArgsConstructor.DeclaringType;
        int loadingLocation;

        if ( requiresReflectionObject )
        {
            // Advertises the reflection-object item on the binding mapping, when there is one.
            bindingMethodMapping?.AvailableContextItems.Add( this.reflectionObjectContextItem );

            // If the current mapping already lists the item, the setter is emitted only in the
            // construction branch; otherwise loadAfterStore emits it after the conditional store,
            // where both paths reach it.
            loadingLocation = methodMappingWriter.MethodMapping.AvailableContextItems.Contains( this.reflectionObjectContextItem )
                ? loadWhenCreated
                : loadAfterStore;
        }
        else
        {
            loadingLocation = loadNone;
        }

        // Emits a call to the subclass's setter: it loads the args local, then the reflection
        // object for targetMember, then calls SetReflectionObjectMethod.
        Action<InstructionWriter, ILocalStorage> locateAction =
            ( InstructionWriter writer, ILocalStorage local ) =>
            {
                local.EmitLoad( writer );
                this.EmitLoadReflectionObject( aspectWeaverInstance, targetMember, targetType, writer );
                writer.EmitInstructionMethod( OpCodeNumber.Call, this.SetReflectionObjectMethod );
            };

        // The first callback emits the construction path and the second the path for an args local
        // filled from the advice-args context item; both leave the prior binding in
        // oldBindingVariable.
        methodMappingWriter.EmitStoreContextItemIntoLocalConditional( this.adviseArgsContextItem, ref adviseArgsVariable, ref loadedFromContextVariable, declaringType, instructionWriter,
            ( writer, local ) =>
            {
                local.EmitStore( writer,
                    localWriter =>
                    {
                        // Constructor operands are pushed in this order: instance, the arguments
                        // object (created first), any extra parameters, then newobj; the order
                        // must match adviceArgsConstructor's signature.
                        methodMappingWriter.EmitLoadInstance( false, writer );
                        argumentsWriter.EmitCreateArguments( methodMappingWriter, localWriter );
                        argumentsWriter.EmitLoadArguments( localWriter );
                        loadAdditionalConstructorParametersAction?.Invoke( localWriter );
                        writer.EmitInstructionMethod( OpCodeNumber.Newobj, adviceArgsConstructor );
                    } );

                if ( requiresDeclarationIdentifier && originalTargetMember != null )
                {
                    EmitSetDeclarationIdentifier( instructionWriter, local, originalTargetMember );
                }

                if ( loadingLocation == loadWhenCreated )
                {
                    locateAction( writer, local );
                }

                // A freshly constructed args object has no earlier binding, so null is recorded as
                // the value to restore.
                writer.EmitInstruction( OpCodeNumber.Ldnull );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, oldBindingVariable );
            }, ( writer, local ) =>
            {
                // Load the current binding.
                local.EmitLoad( writer );
                // Saves the binding the reused args object currently holds, so that overwriting it
                // below can be undone by EmitRestoreAdviceArgs.
                writer.EmitInstructionField( OpCodeNumber.Ldfld, adviceArgsBindingField );
                writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, oldBindingVariable );
            }
        );

        // Runs on both paths, after the conditional store has assigned adviseArgsVariable.
        if ( loadingLocation == loadAfterStore )
        {
            locateAction( instructionWriter, adviseArgsVariable ! );
        }

        // Put the arguments as binding args.
        adviseArgsVariable!.EmitLoad( instructionWriter );
        // The stored value is the static singleton binding; the value it replaces is the one saved
        // in oldBindingVariable.
        instructionWriter.EmitInstructionField( OpCodeNumber.Ldsfld, singletonBindingField );
        instructionWriter.EmitInstructionField( OpCodeNumber.Stfld, adviceArgsBindingField );

        // If there is a MethodMapping, we also set the adviceArgs context item in case an 'unconditional'
        // method like innerAdvice would also use it.
        bindingMethodMapping?.AvailableContextItems.AddIfAbsent( this.adviseArgsContextItem );
    }

    /// <summary>
    /// Setter on the args type that receives the reflection object; each subclass supplies the one
    /// for its own args type.
    /// </summary>
    private protected abstract IMethod SetReflectionObjectMethod { get; }

    /// <summary>
    /// Emits the code that runs after the advice: it copies by-ref arguments and a value-type
    /// instance out of the args object and writes the saved binding back into bindingField. With
    /// loadedFromContextStorage present, the flag's run-time value selects the work: zero runs the
    /// copy-back, and non-zero runs the binding restore. Emission ends in skipArgsSequence when one
    /// was created, so callers continue writing after all branches join.
    /// </summary>
    public void EmitRestoreAdviceArgs( InstructionWriter instructionWriter, ArgumentsWriter argumentsWriter, MethodMappingWriter methodMappingWriter,
        MethodMapping? methodMapping,
        bool sharesAspectArgs,
        ILocalStorage aspectArgsStorage,
        ILocalStorage? loadedFromContextStorage,
        IField bindingField, ILocalStorage? oldBindingStorage, IMethod? argsGetInstance
    )
    {
        // methodMapping must not be null here, because the base implementations of both checks
        // dereference it.
        bool mustStoreByRefArguments = this.MustStoreByRefArguments( methodMapping! );
        bool mustStoreInstance = this.MustStoreInstance( methodMapping! );

        bool mustSetAspectArgs = sharesAspectArgs;

        InstructionSequence? argsSequence = instructionWriter.CurrentInstructionSequence;
        // skipArgsSequence is the join point after all conditional work, so it is created only
        // when a flag exists and there is something to branch around.
        InstructionSequence? skipArgsSequence = (loadedFromContextStorage != null && (mustStoreByRefArguments || mustStoreInstance || mustSetAspectArgs))
            ? argsSequence.ParentInstructionBlock.AddInstructionSequence( null, NodePosition.After, argsSequence )
            : null;

        // A separate skipBindingSequence is needed only when both the copy-back and the binding
        // restore are conditional. Because it is also inserted after argsSequence, it lands before
        // skipArgsSequence, giving the order args, skipBinding, skipArgs. Otherwise it aliases
        // skipArgsSequence.
        InstructionSequence? skipBindingSequence = (loadedFromContextStorage != null && (mustStoreByRefArguments || mustStoreInstance)) & mustSetAspectArgs
            ? argsSequence.ParentInstructionBlock.AddInstructionSequence( null, NodePosition.After, argsSequence )
            : skipArgsSequence;

        if  ( loadedFromContextStorage != null && (mustStoreByRefArguments || mustStoreInstance) )
        {
            // ceq with zero followed by brfalse branches when the flag is non-zero, so the
            // copy-back runs only when the flag is zero. Example with by-ref arguments and shared
            // args: flag 0 copies the arguments and jumps to skipArgs; flag 1 jumps to
            // skipBinding, restores the binding and falls through into skipArgs.
            loadedFromContextStorage.EmitLoad( instructionWriter );
            instructionWriter.EmitInstruction( OpCodeNumber.Ldc_I4_0 );
            instructionWriter.EmitInstruction( OpCodeNumber.Ceq );
            instructionWriter.EmitBranchingInstruction( OpCodeNumber.Brfalse, skipBindingSequence );

            if ( mustStoreByRefArguments )
            {
                argumentsWriter.EmitRestoreOutputArguments( methodMappingWriter, instructionWriter );
            }

            if ( mustStoreInstance )
            {
                methodMappingWriter.EmitStoreInstance( true, instructionWriter,
                    writer =>
                    {
                        aspectArgsStorage.EmitLoad( writer );
                        writer.EmitInstructionMethod( OpCodeNumber.Call, argsGetInstance! );
                    } );
            }

            // With distinct sequences, the copy-back path must jump over the binding restore that
            // sits in skipBindingSequence.
            if (skipBindingSequence != skipArgsSequence)
            {
                instructionWriter.EmitBranchingInstruction( OpCodeNumber.Br, skipArgsSequence );
            }
        }
        else if ( mustStoreByRefArguments || mustStoreInstance )
        {
            // Without a flag, the copy-back is emitted unconditionally.
            if ( mustStoreByRefArguments )
            {
                argumentsWriter.EmitRestoreOutputArguments( methodMappingWriter, instructionWriter );
            }

            if ( mustStoreInstance )
            {
                methodMappingWriter.EmitStoreInstance( true, instructionWriter,
                    writer =>
                    {
                        aspectArgsStorage.EmitLoad( writer );
                        writer.EmitInstructionMethod( OpCodeNumber.Call, argsGetInstance! );
                    } );
            }
        }

        if ( loadedFromContextStorage != null && mustSetAspectArgs )
        {
            if (skipBindingSequence != skipArgsSequence)
            {
                // The binding restore becomes the body of skipBindingSequence, reached only
                // through the brfalse above when the flag is non-zero; the hidden sequence point
                // keeps the debugger from mapping these instructions to source.
                instructionWriter.DetachInstructionSequence();
                instructionWriter.AttachInstructionSequence( skipBindingSequence! );
                instructionWriter.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
            }
            else
            {
                // No copy-back branch was emitted, so the flag is tested here: brtrue jumps when
                // the flag equals zero, and the binding restore is skipped.
                loadedFromContextStorage.EmitLoad( instructionWriter );
                instructionWriter.EmitInstruction( OpCodeNumber.Ldc_I4_0 );
                instructionWriter.EmitInstruction( OpCodeNumber.Ceq );
                instructionWriter.EmitBranchingInstruction( OpCodeNumber.Brtrue, skipArgsSequence );
            }

            // Assigns oldBinding to the args' binding field, undoing the singleton assignment made
            // by EmitStoreAdviceArgsToLocal.
            aspectArgsStorage.EmitLoad( instructionWriter );
            oldBindingStorage!.EmitLoad( instructionWriter );
            instructionWriter.EmitInstructionField( OpCodeNumber.Stfld, bindingField );
        }
        else if ( mustSetAspectArgs )
        {
            // Without a flag, the binding is restored unconditionally.
            aspectArgsStorage.EmitLoad( instructionWriter );
            oldBindingStorage!.EmitLoad( instructionWriter );
            instructionWriter.EmitInstructionField( OpCodeNumber.Stfld, bindingField );
        }

        if ( skipArgsSequence != null )
        {
            // All branches join here, and later emission continues in skipArgsSequence.
            instructionWriter.DetachInstructionSequence();
            instructionWriter.AttachInstructionSequence( skipArgsSequence );
            instructionWriter.EmitSymbolSequencePoint( SymbolSequencePoint.Hidden );
        }
    }

    /// <summary>
    /// By-ref parameters are written back from the args object after the advice, through
    /// EmitRestoreOutputArguments.
    /// </summary>
    protected virtual bool MustStoreByRefArguments( MethodMapping methodMapping ) =>
        methodMapping.MethodMappingInformation.HasByRefParameter;

    /// <summary>
    /// A value-type instance method's receiver is copied back from the args object through
    /// argsGetInstance; static methods and reference types have no receiver to write back.
    /// </summary>
    protected virtual bool MustStoreInstance( MethodMapping methodMapping ) =>
        methodMapping.IsValueType && !methodMapping.MethodMappingInformation.IsStatic;
}

/// <summary>
/// A declaration matched by a pointcut, with a flag to skip it on an invalid target signature; the
/// implicit conversion supplies false, so a plain declaration can be passed where a match is
/// expected.
/// </summary>
public struct PointcutMatch
{
    public MetadataDeclaration TargetDeclaration { get; }

    public bool SkipOnInvalidTargetSignature { get; }

    public PointcutMatch( MetadataDeclaration targetDeclaration, bool skipOnInvalidTargetSignature = false )
    {
        this.TargetDeclaration = targetDeclaration;
        this.SkipOnInvalidTargetSignature = skipOnInvalidTargetSignature;
    }

    public static implicit operator PointcutMatch( MetadataDeclaration targetDeclaration ) =>
        new( targetDeclaration, false );
}
