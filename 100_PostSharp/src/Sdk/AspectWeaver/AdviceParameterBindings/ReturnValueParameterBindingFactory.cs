/*
 * Binds a by-reference advice parameter to the return value of the method being woven, through a
 * local kept in per-group state. CreateState makes the state object. Initialize defines a local of
 * the mapped method's return type, and EmitLoadParameter passes that local's address to the
 * advice. EmitLoadValue then reads the value back, including any change the advice made. Matching
 * checks the parameter against the target method's return type within the method's generic
 * context.
 */
#region

using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.User.ErrorManagement;

#endregion

namespace PostSharp.Sdk.AspectWeaver.AdviceParameterBindings
{
    /// <summary>
    /// Class specific to the <see cref="ReturnValueParameter"/> group.
    /// </summary>
    internal class ReturnValueParameterBindingFactory : AdviceParameterBindingFactory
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
                // A fresh state per call; it reaches EmitLoadParameter as context.State and the
                // other methods as their state argument.
                return new ReturnValueParameterBindingState();
            }

            public override bool Validate()
            {
                return base.Validate();
            }

            public override AdviceParameterBinding CreateInstance(AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute attribute)
            {
                return new ReturnValueAdviceParameterBinding(this, adviceInfo, parameter, attribute);
            }
        }
    }

    internal class ReturnValueParameterBindingState
    {
        public ILocalStorage ValueVariable;
    }

    internal class ReturnValueAdviceParameterBinding : AdviceParameterBinding
    {
        public ReturnValueAdviceParameterBinding(AdviceParameterBindingGroup parent, AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute attribute)
            : base(parent, adviceInfo, parameter, attribute)
        {
        }


        public override bool Validate()
        {
            if (!base.Validate())
            {
                return false;
            }

            // Checked only after base validation succeeds; a by-value parameter throws
            // AssertionFailedException rather than returning false, so by-ref is treated as an
            // invariant, not a user error.
            if (!this.Parameter.ParameterType.IsByRef())
            {
                throw new AssertionFailedException();
            }

            return true;
        }

        public override AdviceParameterBindingMatch MatchTargetContext(ref AdviceParameterBindingInstanceContext context)
        {
            var match = base.MatchTargetContext(ref context);
            if (match != AdviceParameterBindingMatch.Match)
            {
                return match;
            }

            // The target is cast to MethodDefDeclaration, so this binding expects a method
            // definition; a method-level generic context resolves return types such as T in a
            // generic method.
            MethodDefDeclaration method = (MethodDefDeclaration)context.TargetDeclaration;
            ITypeSignature type = method.ReturnParameter.ParameterType;

            if (!context.RequireParameterType(this.Parameter, type, method.GetGenericContext(GenericContextOptions.None)))
            {
                return AdviceParameterBindingMatch.TargetSignatureMismatch;
            }

            return AdviceParameterBindingMatch.Match;
        }

        public override void EmitLoadParameter(ref AdviceParameterBindingEmitContext context)
        {
            ReturnValueParameterBindingState state = (ReturnValueParameterBindingState)context.State;
            // Always the address, in line with the by-ref rule enforced in Validate; the advice
            // writes straight into the local.
            state.ValueVariable.EmitLoadAddress(context.InstructionWriter);
        }
        
        internal void Initialize(MethodMapping methodMapping, MethodBodyDeclaration methodBody, object state)
        {
            ReturnValueParameterBindingState valueState = (ReturnValueParameterBindingState)state;

            // The type comes from the method mapping's signature rather than the declaration; the
            // local sits on the root instruction block so it is in scope throughout the body, and
            // the state must pass through here before any load.
            valueState.ValueVariable = methodMapping.DefineLocalStorage(methodMapping.MethodSignature.ReturnType, methodBody.RootInstructionBlock, "value");
        }

        internal void EmitLoadValue(InstructionWriter writer, object state)
        {
            ReturnValueParameterBindingState valueState = (ReturnValueParameterBindingState)state;
            // Reads the local's current value, which reflects whatever the advice wrote through
            // the address.
            valueState.ValueVariable.EmitLoad(writer);
        }
    }
}
