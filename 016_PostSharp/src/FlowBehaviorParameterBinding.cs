/*
 * Binds an advice parameter to a FlowBehavior local of the woven method, which the advice receives
 * by reference and can set. The factory creates one group per advice group; the group creates the
 * bindings and a ValueHolder<ILocalStorage> as their shared state. Validate requires a pointer
 * parameter whose naked type is exactly FlowBehavior. EmitLoadParameter defines the local and
 * records it in that state. EmitLoadStorage and EmitStoreBehavior read and write the recorded
 * local, so they need EmitLoadParameter to have run first with the same state.
 */
using PostSharp;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;

internal class FlowBehaviorBindingFactory : AdviceParameterBindingFactory
{
    public override AdviceParameterBindingGroup CreateGroup( AdviceGroup adviceGroup )
    {
        return new FlowBehaviorBindingGroup( this, adviceGroup );
    }
}

internal class FlowBehaviorBindingGroup : AdviceParameterBindingGroup
{
    public FlowBehaviorBindingGroup( AdviceParameterBindingFactory parent, AdviceGroup adviceGroup )
        : base( parent, adviceGroup )
    {
    }

    public override AdviceParameterBinding CreateInstance( AdviceInfo adviceInfo, ParameterDeclaration parameter,
        AdviceParameterAttribute attribute )
    {
        return new FlowBehaviorParameterBinding( this, adviceInfo, parameter, attribute );
    }

    public override object CreateState()
    {
        // The holder is empty until EmitLoadParameter stores the local in it.
        return new ValueHolder<ILocalStorage>();
    }
}

internal class FlowBehaviorParameterBinding : AdviceParameterBinding
{
    private readonly FlowBehaviorTypeCache data;

    public FlowBehaviorParameterBinding( FlowBehaviorBindingGroup parent, AdviceInfo adviceInfo, ParameterDeclaration parameter,
        AdviceParameterAttribute attribute )
        : base( parent, adviceInfo, parameter, attribute )
    {
        ModuleDeclaration module = this.Parent.AdviceGroup.AdviceWeaver.AspectWeaver.Module;
        this.data = module.Cache.GetItem( () => new FlowBehaviorTypeCache( module ) );
    }

    public override bool Validate()
    {
        // A non-pointer parameter fails with LA0155, the same code used for a wrong type below.
        if ( !this.Parameter.ParameterType.BelongsToClassification( TypeClassifications.Pointer ) )
        {
            SdkMessages.Messages.Write( MessageLocation.Of( this.Parameter ), SeverityType.Error, "LA0155",
                this.AdviceInfo.TargetElement );
            return false;
        }
        ITypeSignature type = this.Parameter.ParameterType.GetNakedType( TypeNakingOptions.IgnoreManagedPointers );
        // The type must equal FlowBehavior after translation into the parameter type's module;
        // assignability is not enough.
        if ( !this.data.flowBehaviorType.TranslateType( type.Module ).Equals( type ) )
        {
            SdkMessages.Messages.Write( MessageLocation.Of( this.Parameter ), SeverityType.Error, "LA0155",
                this.AdviceInfo.TargetElement );
            return false;
        }

        return base.Validate();
    }

    public override void EmitLoadParameter( ref AdviceParameterBindingEmitContext context )
    {
        ValueHolder<ILocalStorage> localVariables = (ValueHolder<ILocalStorage>) context.State;

        MethodBodyDeclaration methodBody = context.InstructionWriter.CurrentInstructionSequence.MethodBody;
        // Each call defines a new "flowBehavior" local and overwrites the holder, so the helper
        // methods use the local from the most recent call.
        localVariables.Value = context.MethodMappingWriter.MethodMapping.DefineLocalStorage(
            methodBody.Module.Cache.GetType( typeof(FlowBehavior) ),
            methodBody.RootInstructionBlock, "flowBehavior", false );

        localVariables.Value.EmitLoadAddress( context.InstructionWriter );
    }

    public void EmitLoadStorage( InstructionWriter writer, object state )
    {
        ((ValueHolder<ILocalStorage>) state).Value.EmitLoad( writer );
    }

    /// <summary>
    /// The enum value is written as its underlying Int32 constant through Ldc_I4 and stored into
    /// the local.
    /// </summary>
    public void EmitStoreBehavior( InstructionWriter writer, object state, FlowBehavior flowBehavior )
    {
        ((ValueHolder<ILocalStorage>) state).Value.EmitStore( writer, w => w.EmitInstructionInt32( OpCodeNumber.Ldc_I4, (int) flowBehavior ) );
    }

    /// <summary>
    /// Holds the FlowBehavior type reference looked up once and obtained through the module cache.
    /// </summary>
    private class FlowBehaviorTypeCache
    {
        public readonly ITypeSignature flowBehaviorType;

        public FlowBehaviorTypeCache( ModuleDeclaration module )
        {
            this.flowBehaviorType = module.FindType( typeof(FlowBehavior) );
        }
    }
}
