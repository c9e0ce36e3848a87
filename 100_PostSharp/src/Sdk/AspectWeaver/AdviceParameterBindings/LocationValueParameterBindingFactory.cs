/*
 * Binds an advice parameter to the value of a property or field location through one local
 * variable held in per-group state. Group.CreateState makes a LocationValueParameterBindingState.
 * Initialize defines a local named "value", typed as the location's type, and stores it in that
 * state. EmitLoadParameter, EmitLoadValue and EmitStoreValue then all work on that same local.
 * Matching checks the advice parameter against the property's type. Emission passes either the
 * local's value or, for a by-reference parameter, its address.
 */
#region

using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;

#endregion

namespace PostSharp.Sdk.AspectWeaver.AdviceParameterBindings
{
    /// <summary>
    /// Class specific to the <see cref="LocationValueParameter"/> group.
    /// </summary>
    internal class LocationValueParameterBindingFactory : AdviceParameterBindingFactory
    {
        public override AdviceParameterBindingGroup CreateGroup(AdviceGroup adviceGroup)
        {
            return new Group(this, adviceGroup);
        }

        private sealed class Group : AdviceParameterBindingGroup
        {
            public Group(AdviceParameterBindingFactory parent, AdviceGroup adviceGroup)
                : base(parent, adviceGroup)
            {
            }

            public override object CreateState()
            {
                // Each call returns a fresh state; the emit context later hands it back as
                // context.State to EmitLoadParameter.
                return new LocationValueParameterBindingState();
            }

            public override bool Validate()
            {
                return base.Validate();
            }

            public override AdviceParameterBinding CreateInstance(AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute attribute)
            {
                return new LocationValueAdviceParameterBinding(this, adviceInfo, parameter, attribute);
            }
        }
    }

    /// <summary>
    /// ValueVariable stays null until Initialize runs, so every load or store has to come after
    /// Initialize.
    /// </summary>
    internal class LocationValueParameterBindingState
    {
        public ILocalStorage ValueVariable;
    }

    internal class LocationValueAdviceParameterBinding : AdviceParameterBinding
    {
        public LocationValueAdviceParameterBinding(AdviceParameterBindingGroup parent, AdviceInfo adviceInfo, ParameterDeclaration parameter,
                                                   AdviceParameterAttribute attribute)
            : base(parent, adviceInfo, parameter, attribute)
        {
        }

        public override AdviceParameterBindingMatch MatchTargetContext(ref AdviceParameterBindingInstanceContext context)
        {
            var match = base.MatchTargetContext(ref context);
            if (match != AdviceParameterBindingMatch.Match)
            {
                return match;
            }

            // The target is cast to PropertyDeclaration, so matching expects a property; the
            // declaring type's generic context lets a property typed T in a generic class resolve
            // against the parameter type.
            PropertyDeclaration property = (PropertyDeclaration)context.TargetDeclaration;
            ITypeSignature type = property.PropertyType;

            if (!context.RequireParameterType(this.Parameter, type, property.DeclaringType.GetGenericContext(GenericContextOptions.None)))
            {
                // The mismatch is attributed to the target signature, since the required type
                // comes from the property.
                return AdviceParameterBindingMatch.TargetSignatureMismatch;
            }

            return AdviceParameterBindingMatch.Match;
        }

        public override void EmitLoadParameter(ref AdviceParameterBindingEmitContext context)
        {
            LocationValueParameterBindingState state = (LocationValueParameterBindingState)context.State;

            // A by-ref advice parameter receives the local's address, so anything the advice
            // writes through it lands in the local that EmitLoadValue later reads.
            if (this.Parameter.ParameterType.IsByRef())
            {
                state.ValueVariable.EmitLoadAddress(context.InstructionWriter);
            }
            else
            {
                state.ValueVariable.EmitLoad(context.InstructionWriter);
            }
        }
        
        internal void Initialize(MethodMapping methodMapping, MetadataDeclaration targetDeclaration, MethodBodyDeclaration methodBody, object state)
        {
            ITypeSignature type;

            // Properties supply PropertyType; any other target is cast to FieldDefDeclaration, so
            // only property and field targets work here.
            if (targetDeclaration is PropertyDeclaration)
            {
                type = ((PropertyDeclaration)targetDeclaration).PropertyType;
            }
            else
            {
                type = ((FieldDefDeclaration)targetDeclaration).FieldType;
            }

            LocationValueParameterBindingState valueState = (LocationValueParameterBindingState)state;

            // Defined on the root instruction block, which keeps the local in scope for the whole
            // method body.
            valueState.ValueVariable = methodMapping.DefineLocalStorage(type, methodBody.RootInstructionBlock, "value");
        }

        internal void EmitLoadValue(InstructionWriter writer, object state)
        {
            LocationValueParameterBindingState valueState = (LocationValueParameterBindingState)state;
            valueState.ValueVariable.EmitLoad(writer);
        }

        internal void EmitStoreValue(InstructionWriter writer, object state, Action<InstructionWriter> emitLoadValue)
        {
            LocationValueParameterBindingState valueState = (LocationValueParameterBindingState)state;
            // EmitStore takes a callback that emits the value to store, so the caller decides how
            // that value is produced.
            valueState.ValueVariable.EmitStore(writer, emitLoadValue);
        }
    }
}
