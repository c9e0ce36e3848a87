/*
 * Binds advice parameters marked with StateAttribute to named slots backed by local storage, so
 * bindings naming the same slot share one local. The group's Validate records one naked type per
 * slot name and throws when two bindings of a slot disagree. During emission, a State dictionary
 * maps slot names to storage. The first binding to emit for a slot defines the local with the
 * recorded type, and later bindings reuse it. By-ref parameters receive the local's address;
 * others receive its value.
 */
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.AspectWeaver.Configuration;
using PostSharp.Sdk.AspectWeaver.z_Old_;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Extensibility;
using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.AspectWeaver.AdviceParameterBindings
{
    internal class StateParameterBindingFactory : AdviceParameterBindingFactory
    {
        /// <summary>
        /// Maps slot names to the local storage already defined for them in the current emission;
        /// CreateState supplies a new empty one.
        /// </summary>
        class State : Dictionary<string, AspectInfrastructure.ILocalStorage>
        {

        }

        class Group : AdviceParameterBindingGroup
        {
            class Binding : AdviceParameterBinding
            {
                private readonly Group parent;
                private readonly string slotName;
                private bool byRef;

                public Binding( Group parent, AdviceInfo adviceInfo, ParameterDeclaration parameter, 
                    AdviceParameterAttribute attribute ) :
                    base( parent, adviceInfo, parameter, attribute )
                {
                    this.parent = parent;

                    // Without an explicit SlotName the parameter name is the slot; a parameter
                    // "ctx" uses slot "ctx".
                    this.slotName = ((StateAttribute)attribute).SlotName ?? this.Parameter.Name;

                    // Decides at emission time whether the local's address or its value is loaded.
                    this.byRef = this.Parameter.ParameterType.IsByRef();
                }


                public string SlotName
                {
                    get { return this.slotName; }
                }


                public override bool Validate()
                {
                    if ( !base.Validate() )
                        return false;

                    return true;
                }

                public override void EmitLoadParameter( ref AdviceParameterBindingEmitContext context )
                {
                    State slots = (State)context.State;
                    AspectInfrastructure.ILocalStorage localStorage;
                    // Example: two advices binding slot "ctx" with one state. The first defines
                    // the local and adds it; the second finds it and reuses the same local.
                    if ( !slots.TryGetValue( this.SlotName, out localStorage ) )
                    {
                        // Indexing slotTypes requires Group.Validate to have recorded this slot
                        // first; the type is translated into the target's module.
                        localStorage = context.MethodMappingWriter.MethodMapping.DefineLocalStorage(
                            this.parent.slotTypes[this.SlotName].TranslateType( context.TargetDeclaration.Module ),
                            context.InstructionWriter.CurrentInstructionSequence.MethodBody.RootInstructionBlock, slotName, true );
                        slots.Add( this.slotName, localStorage );
                    }

                    if ( this.byRef )
                    {
                        localStorage.EmitLoadAddress( context.InstructionWriter );
                    }
                    else
                    {
                        localStorage.EmitLoad( context.InstructionWriter );
                    }
                }
            }

            private readonly Dictionary<string, ITypeSignature> slotTypes = new Dictionary<string, ITypeSignature>();

            public Group( AdviceParameterBindingFactory parent, AdviceGroup adviceGroup )
                : base( parent, adviceGroup )
            {

            }

            public override AdviceParameterBinding CreateInstance( AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute attribute )
            {
                return new Binding(this, adviceInfo, parameter, attribute );
            }

            public override bool Validate()
            {
                if ( !base.Validate() )
                    return false;

                // Checks that the declared types of all ParameterBinding match a common binding.

                foreach ( Binding binding in this.Parameters )
                {
                    // Managed pointers are stripped, so ref int and int both record the slot type
                    // int.
                    ITypeSignature newType = binding.Parameter.ParameterType.GetNakedType( TypeNakingOptions.IgnoreManagedPointers );

                    ITypeSignature existingType;
                    if ( this.slotTypes.TryGetValue( binding.SlotName, out existingType ) )
                    {
                        // Disagreement throws AssertionFailedException rather than returning
                        // false.
                        if ( !newType.Equals( existingType ) )
                            throw new AssertionFailedException();
                    }
                    else
                    {
                        // The first binding seen for a slot fixes the slot's type.
                        this.slotTypes.Add( binding.SlotName, newType );
                    }
                }

                return true;
            }

            /// <summary>
            /// Returns a new empty slot map on each call, so slots are shared only among emissions
            /// that use the same state object.
            /// </summary>
            public override object CreateState()
            {
                return new State();
            }
        }

        public override AdviceParameterBindingGroup CreateGroup( AdviceGroup adviceGroup )
        {
            return new Group(this, adviceGroup );
        }
    }
}
