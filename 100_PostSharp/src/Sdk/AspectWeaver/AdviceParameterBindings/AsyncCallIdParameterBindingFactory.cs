/*
 * Binds an advice parameter of type AsyncCallId to the call identifier that a state machine stores
 * in a field. Each binding gets an Assets object holding the resolved AsyncCallId type from the
 * module cache. Validate checks the parameter type against it before running the base checks.
 * Emission reads the identifier from the field that the emit context's state-machine
 * transformation context names.
 */
#region

using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;

#endregion

namespace PostSharp.Sdk.AspectWeaver.AdviceParameterBindings
{
    internal class AsyncCallIdParameterBindingFactory : AdviceParameterBindingFactory
    {
        public override AdviceParameterBindingGroup CreateGroup(AdviceGroup adviceGroup)
        {
            return new Group(this, adviceGroup);
        }

        private class Group : AdviceParameterBindingGroup
        {
            public Group(AdviceParameterBindingFactory parent, AdviceGroup adviceGroup)
                : base(parent, adviceGroup)
            {
            }

            public override AdviceParameterBinding CreateInstance(AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute attribute)
            {
                return new Binding(this, adviceInfo, parameter, attribute);
            }
        }

        private class Binding : AdviceParameterBinding
        {
            private readonly Assets assets;

            public Binding(AdviceParameterBindingGroup parent, AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute attribute) :
                base(parent, adviceInfo, parameter, attribute)
            {
                ModuleDeclaration module = this.Parent.AdviceGroup.AdviceWeaver.AspectWeaver.Module;
                // Fetched through the module cache; the lambda creates the Assets only when the
                // cache has no item yet.
                this.assets = module.Cache.GetItem(() => new Assets(module));
            }

            public override bool Validate()
            {
                // A type mismatch fails validation right away, so the base validation runs only
                // for correctly typed parameters.
                if (!this.VerifyParameterType(this.assets.AsyncCallIdType))
                {
                    return false;
                }

                return base.Validate();
            }

            public override void EmitLoadParameter(ref AdviceParameterBindingEmitContext context)
            {
                InstructionWriter instructionWriter = context.InstructionWriter;

                // Loads argument 0, the this reference of the instance method being emitted, and
                // reads the call-id field from it; the canonical generic instance keeps the field
                // reference valid inside a generic state-machine type.
                instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                instructionWriter.EmitInstructionField(OpCodeNumber.Ldfld, context.StateMachineTransformationContext.AsyncCallIdField.GetCanonicalGenericInstance());
            }
        }

        /// <summary>
        /// Holds the module's resolved handles, built once for each cache entry.
        /// </summary>
        private class Assets
        {
            public readonly ITypeSignature AsyncCallIdType;

            public Assets(ModuleDeclaration module)
            {
                this.AsyncCallIdType = module.FindType(typeof(AsyncCallId));
            }
        }
    }
}
