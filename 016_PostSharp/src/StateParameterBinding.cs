/*
 * Binds advice parameters to named state slots, which are locals shared by every parameter in a
 * group that uses the same slot name. The group's Validate records one type per slot name and
 * rejects conflicting types. Each binding's EmitLoadParameter then looks up its slot in the
 * StateStorage dictionary, defines the local on first use from the recorded type, and loads its
 * value or address. Validate must therefore run before emitting, because the slot type comes from
 * that recorded map.
 */
using System.Collections.Generic;
using PostSharp.Aspects.Advices;
using PostSharp.Sdk;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;

internal class StateBindingFactory2 : AdviceParameterBindingFactory
{
    public override AdviceParameterBindingGroup CreateGroup( AdviceGroup adviceGroup )
    {
        return new StateBindingGroup( this, adviceGroup );
    }

    private class StateBindingGroup : AdviceParameterBindingGroup
    {
        /// <summary>
        /// Maps slot name to naked parameter type; filled by Validate and read when locals are
        /// defined.
        /// </summary>
        private readonly Dictionary<string, ITypeSignature> slotTypes = new Dictionary<string, ITypeSignature>();

        public StateBindingGroup( AdviceParameterBindingFactory parent, AdviceGroup adviceGroup )
            : base( parent, adviceGroup )
        {
        }

        public override AdviceParameterBinding CreateInstance( AdviceInfo adviceInfo, ParameterDeclaration parameter,
            AdviceParameterAttribute attribute )
        {
            return new StateParameterBinding( this, adviceInfo, parameter, attribute );
        }

        public override bool Validate()
        {
            if ( !base.Validate() ) return false;

            // Every parameter in the group is treated as a StateParameterBinding, which holds when
            // all of them were made by CreateInstance.
            foreach ( StateParameterBinding binding in this.Parameters )
            {
                ITypeSignature slotType = binding.Parameter.ParameterType.GetNakedType( TypeNakingOptions.IgnoreManagedPointers );
                ITypeSignature existingSlotType;

                // A slot name seen before must bring the same naked type. For example, ref int and
                // int both give int and pass, but int and long under one slot name throw
                // AssertionFailedException.
                if ( this.slotTypes.TryGetValue( binding.GetSlotName(), out existingSlotType ) )
                {
                    if ( !slotType.Equals( existingSlotType ) )
                    {
                        throw new AssertionFailedException();
                    }
                }
                else
                {
                    this.slotTypes.Add( binding.GetSlotName(), slotType );
                }
            }

            return true;
        }

        public override object CreateState()
        {
            return new StateStorage();
        }

        internal class StateParameterBinding : AdviceParameterBinding
        {
            private readonly StateBindingGroup group;
            private readonly string slotName;
            private bool isByRef;

            public StateParameterBinding( StateBindingGroup parent, AdviceInfo adviceInfo, ParameterDeclaration parameter,
                AdviceParameterAttribute attribute )
                : base( parent, adviceInfo, parameter, attribute )
            {
                this.group = parent;
                // Without an explicit SlotName, the parameter's own name is the slot, so two
                // advices with a parameter named counter share one slot.
                this.slotName = ((StateAttribute) attribute).SlotName ?? this.Parameter.Name;
                // Fixed at construction: a ref parameter gets the slot's address, and anything
                // else gets its value.
                this.isByRef = this.Parameter.ParameterType.BelongsToClassification( TypeClassifications.ManagedPointer );
            }

            public string GetSlotName()
            {
                return this.slotName;
            }

            public override bool Validate()
            {
                if ( !base.Validate() ) return false;
                return true;
            }

            public override void EmitLoadParameter( ref AdviceParameterBindingEmitContext context )
            {
                StateStorage storage = (StateStorage) context.State;
                ILocalStorage localStorage;

                // The first binding to reach a slot in this state defines its local, typed from
                // the validated map and translated into the target's module. Later bindings with
                // the same name reuse that local, which is what lets advices share the value.
                if ( !storage.TryGetValue( this.GetSlotName(), out localStorage ) )
                {
                    localStorage = context.MethodMappingWriter.MethodMapping.DefineLocalStorage(
                        this.group.slotTypes[this.GetSlotName()].TranslateType( context.TargetDeclaration.Module ),
                        context.InstructionWriter.CurrentInstructionSequence.MethodBody.RootInstructionBlock, this.slotName, true );
                    storage.Add( this.slotName, localStorage );
                }

                if ( this.isByRef )
                {
                    localStorage.EmitLoadAddress( context.InstructionWriter );
                }
                else
                {
                    localStorage.EmitLoad( context.InstructionWriter );
                }
            }
        }
    }

    /// <summary>
    /// Per-state map from slot name to its local.
    /// </summary>
    private class StateStorage : Dictionary<string, ILocalStorage>
    {
    }
}
