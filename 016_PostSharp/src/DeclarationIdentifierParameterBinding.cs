/*
 * Supplies an advice parameter of type DeclarationIdentifier, built from the declaration the
 * advice originally targets. Initialize resolves that type and its one-argument constructor in the
 * project module, and the group creates one binding per parameter. Each binding validates the
 * parameter type and emits code that constructs the identifier at run time.
 */
using PostSharp.Aspects.Advices;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Tasks;

internal class DeclarationIdentifierBindingFactory : AdviceParameterBindingFactory
{
    private ITypeSignature declarationIdentifierType;
    private IMethod declarationIdentifierConstructor;
    private ICompilerAdapterService compilerAdapterService;

    /// <summary>
    /// Must run before any binding validates or emits, since both read the fields set here.
    /// </summary>
    public override void Initialize( Project project )
    {
        base.Initialize( project );
        this.compilerAdapterService = project.GetService<ICompilerAdapterService>( true );
        ModuleDeclaration module = project.Module;
        this.declarationIdentifierType = module.FindType( typeof(DeclarationIdentifier) );
        this.declarationIdentifierConstructor = module.FindMethod( (INamedType) module.FindType( typeof(DeclarationIdentifier) ), ".ctor", 1 );
    }

    public override AdviceParameterBindingGroup CreateGroup( AdviceGroup adviceGroup )
    {
        return new DeclarationIdentifierBindingGroup( this, adviceGroup );
    }

    private class DeclarationIdentifierBindingGroup : AdviceParameterBindingGroup
    {
        public DeclarationIdentifierBindingGroup( AdviceParameterBindingFactory parent, AdviceGroup adviceGroup )
            : base( parent, adviceGroup )
        {
        }

        public override AdviceParameterBinding CreateInstance( AdviceInfo adviceInfo, ParameterDeclaration parameter,
            AdviceParameterAttribute attribute )
        {
            return new DeclarationIdentifierParameterBinding( this, adviceInfo, parameter, attribute );
        }
    }

    private class DeclarationIdentifierParameterBinding : AdviceParameterBinding
    {
        private readonly DeclarationIdentifierBindingFactory factory;

        public DeclarationIdentifierParameterBinding( DeclarationIdentifierBindingGroup parent, AdviceInfo adviceInfo, ParameterDeclaration parameter,
            AdviceParameterAttribute attribute )
            : base( parent, adviceInfo, parameter, attribute )
        {
            // The group's parent is this factory, which holds the resolved type and constructor.
            this.factory = (DeclarationIdentifierBindingFactory) parent.Parent;
        }

        public override bool Validate()
        {
            // The advice parameter must be declared as DeclarationIdentifier itself.
            if ( !this.VerifyParameterType( this.factory.declarationIdentifierType ) ) return false;
            return base.Validate();
        }

        public override void EmitLoadParameter( ref AdviceParameterBindingEmitContext context )
        {
            // Uses the original target declaration, not the context's current TargetDeclaration.
            MetadataDeclaration targetElement = context.OriginalTargetDeclaration;
            // Pushes the target's identifier as a 64-bit constant and passes it to the
            // one-argument constructor, so the advice gets a new DeclarationIdentifier carrying
            // that value.
            context.InstructionWriter.EmitInstructionInt64( OpCodeNumber.Ldc_I8,
                DeclarationIdentifierGenerator.GetDeclarationIdentifer( targetElement ).Value );
            context.InstructionWriter.EmitInstructionMethod( OpCodeNumber.Newobj, this.factory.declarationIdentifierConstructor );
        }
    }
}
