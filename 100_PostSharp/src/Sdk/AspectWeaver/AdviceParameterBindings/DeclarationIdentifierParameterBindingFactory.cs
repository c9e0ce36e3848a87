/*
 * Binds an advice parameter to a DeclarationIdentifier value for the declaration being advised.
 * The factory's Initialize resolves the DeclarationIdentifier type and its one-argument
 * constructor in the project's module. Every Binding reads these through its factory, so
 * Initialize must run before any binding validates or emits. EmitLoadParameter pushes a 64-bit
 * identifier computed during weaving for the original target declaration, then constructs the
 * value with newobj.
 */
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;
using DeclarationIdentifierAttribute=PostSharp.Aspects.Advices.DeclarationIdentifierAttribute;

namespace PostSharp.Sdk.AspectWeaver.AdviceParameterBindings
{
    class DeclarationIdentifierParameterBindingFactory : AdviceParameterBindingFactory
    {
        /// <summary>
        /// Both fields are set by Initialize and stay null until it has run.
        /// </summary>
        ITypeSignature declarationIdentifierType;
        IMethod declarationIdentifierConstructor;

        public override void Initialize(Project project)
        {
            base.Initialize(project);
            ModuleDeclaration module = project.Module;

            this.declarationIdentifierType = module.FindType(typeof (PostSharp.Reflection.DeclarationIdentifier));
            // The constructor is found by the name ".ctor" with one parameter, which takes the
            // single value that EmitLoadParameter pushes just before newobj.
            this.declarationIdentifierConstructor = module.FindMethod(module.FindType(typeof (PostSharp.Reflection.DeclarationIdentifier)),".ctor",1);
        }
        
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

            public override AdviceParameterBinding CreateInstance(AdviceInfo adviceInfo, ParameterDeclaration parameter,
                                                                  PostSharp.Aspects.Advices.AdviceParameterAttribute attribute)
            {
                return new Binding(this, adviceInfo, parameter, attribute);
            }
        }

        class Binding : AdviceParameterBinding
        {
            private readonly DeclarationIdentifierParameterBindingFactory parent;

            public Binding(DeclarationIdentifierParameterBindingFactory.Group parent, AdviceInfo adviceInfo, ParameterDeclaration parameter,
                           PostSharp.Aspects.Advices.AdviceParameterAttribute attribute)
                : base(parent, adviceInfo, parameter, attribute)
            {
                // The group's Parent is the factory that created it, which is what gives this
                // binding access to the resolved type and constructor.
                this.parent = (DeclarationIdentifierParameterBindingFactory) parent.Parent;
            }

            public override bool Validate()
            {
                // The parameter type must fit DeclarationIdentifier before the base checks run.
                if (!this.VerifyParameterType(this.parent.declarationIdentifierType)) return false;

                return base.Validate();
            }
                
            public override void EmitLoadParameter(ref AdviceParameterBindingEmitContext context)
            {
                MetadataDeclaration targetDeclaration = context.OriginalTargetDeclaration;
                // The identifier is computed during weaving and embedded as an Int64 constant, so
                // the woven code performs no lookup to obtain it.
                context.InstructionWriter.EmitInstructionInt64(OpCodeNumber.Ldc_I8,DeclarationIdentifierGenerator.GetDeclarationIdentifer(targetDeclaration).Value);
                context.InstructionWriter.EmitInstructionMethod(OpCodeNumber.Newobj, parent.declarationIdentifierConstructor);
            }
        }
    }
}
