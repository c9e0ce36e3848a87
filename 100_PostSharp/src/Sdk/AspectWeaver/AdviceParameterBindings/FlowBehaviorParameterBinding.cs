/*
 * Binds an advice parameter to a FlowBehavior value held in a local. Validation requires the
 * parameter to be a pointer to the FlowBehavior type. Loading the parameter defines a fresh local
 * in the method mapping and passes its address, and EmitLoadValue and EmitStoreValue read or
 * overwrite that local. All three cast the state to Ref<ILocalStorage>, so EmitLoadParameter must
 * fill it before either value method runs on the same state.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.AcessorCodeGeneration;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;
using System;

namespace PostSharp.Sdk.AspectWeaver.AdviceParameterBindings
{
    class FlowBehaviorParameterBinding : AdviceParameterBinding
    {
        private readonly Assets assets;

        public FlowBehaviorParameterBinding( FlowBehaviorParameterBindingGroup parent, AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute attribute ) :
            base( parent, adviceInfo, parameter, attribute )
        {
            ModuleDeclaration module = this.Parent.AdviceGroup.AdviceWeaver.AspectWeaver.Module;
            // The FlowBehavior type signature is resolved against the aspect weaver's module
            // through the module cache.
            this.assets = module.Cache.GetItem( () => new Assets( module ) );
        }

        public override bool Validate()
        {
            // Both validation failures report LA0155 at the parameter, naming the advice's target
            // element.
            if ( !this.Parameter.ParameterType.IsPointer() )
            {
                AspectWeaverMessageSource.Instance.Write( MessageLocation.Of( this.Parameter ), SeverityType.Error, "LA0155", this.AdviceInfo.TargetElement );
                return false;
            }

            // enforce use of the right parameter type
            ITypeSignature type = this.Parameter.ParameterType.GetNakedType( TypeNakingOptions.IgnoreManagedPointers );

            // FlowBehaviorType is translated into the module of the parameter's type, so the two
            // signatures are compared within one module.
            if ( !this.assets.FlowBehaviorType.TranslateType( type.Module ).Equals( type ) )
            {
                AspectWeaverMessageSource.Instance.Write( MessageLocation.Of( this.Parameter ), SeverityType.Error,
                                               "LA0155", this.AdviceInfo.TargetElement );
                return false;
            }

            return base.Validate();
        }


        public override void EmitLoadParameter( ref AdviceParameterBindingEmitContext context )
        {
            var ref_localStorage = (Ref<ILocalStorage>) context.State;

            MethodBodyDeclaration currentMethodBody = context.InstructionWriter.CurrentInstructionSequence.MethodBody;
            // Each call defines a new short-lived local named "flowBehavior" in the root block and
            // stores it in the shared Ref, replacing any earlier one. Its address is then loaded,
            // so the advice writes through the pointer.
            ref_localStorage.Value = context.MethodMappingWriter.MethodMapping.DefineLocalStorage( currentMethodBody.Module.Cache.GetType(typeof(FlowBehavior)) , currentMethodBody.RootInstructionBlock, "flowBehavior", false );
            ref_localStorage.Value.EmitLoadAddress( context.InstructionWriter );
        }


        public void EmitLoadValue( InstructionWriter instructionWriter, object state )
        {
            var ref_localStorage = (Ref<ILocalStorage>) state;
            ref_localStorage.Value.EmitLoad( instructionWriter );
        }

        public void EmitStoreValue( InstructionWriter instructionWriter, object state, FlowBehavior newValue )
        {
            var ref_localStorage = (Ref<ILocalStorage>) state;
            // The enum value is emitted as an int32 constant and stored into the local; a
            // FlowBehavior whose underlying value is n emits ldc.i4 n.
            ref_localStorage.Value.EmitStore( instructionWriter, iw => iw.EmitInstructionInt32( OpCodeNumber.Ldc_I4, (int)newValue ) );
        }

        class Assets 
        {
            public readonly ITypeSignature FlowBehaviorType;

            public Assets( ModuleDeclaration module )
            {
                this.FlowBehaviorType = module.FindType( typeof(FlowBehavior) );
            }
        }
    }
}
