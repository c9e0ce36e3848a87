using PostSharp.Aspects.Internals;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.SerializationTypes;

namespace PostSharp.Sdk.AspectWeaver.DebuggerEnhancers
{
    /// <summary>
    /// The enhancer that the debugger-extensibility task applies where no plug-in binds another: it puts on the declaration
    /// the runtime's <see cref="DebuggerAspectMethodAttribute"/> with the behavior, which tells the debugger how to step
    /// over it.
    /// </summary>
    internal sealed class DebuggerAspectEnhancer : IDebuggerAspectEnhancer
    {
        private IMethod constructor;
        private SerializationType behaviorType;

        public void Initialize( ModuleDeclaration module )
        {
            this.constructor = module.FindMethod( (INamedType) module.FindType( typeof(DebuggerAspectMethodAttribute) ), ".ctor" );
            this.behaviorType = SerializationType.GetSerializationType( module.FindType( typeof(DebuggerStepOverAspectBehavior) ) );
        }

        public void Enhance( MetadataDeclaration declaration, DebuggerStepOverAspectBehavior behavior )
        {
            // The attribute allows one instance per declaration.
            if ( declaration.CustomAttributes.GetOneByType( this.constructor.DeclaringType ) != null )
                return;

            CustomAttributeDeclaration attribute = new CustomAttributeDeclaration( this.constructor );
            attribute.ConstructorArguments.Add( new MemberValuePair( MemberKind.Parameter, 0, string.Empty,
                                                                     new SerializedValue( this.behaviorType, (int) behavior ) ) );
            declaration.CustomAttributes.Add( attribute );
        }
    }
}
