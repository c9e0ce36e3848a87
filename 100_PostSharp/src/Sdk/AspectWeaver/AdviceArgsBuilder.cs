/*
 * Base for classes that emit IL to fill in an advice-args object. It sets the declaration
 * identifier on a local that holds the args, and it loads reflection objects either from a cached
 * static field or by emitting code that builds them at runtime. The method handles for the
 * AdviceArgs setter and the DeclarationIdentifier constructor are resolved against the module
 * being woven and kept through the module cache.
 */
using PostSharp.Aspects;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Tasks;


namespace PostSharp.Sdk.AspectWeaver
{
    public abstract class AdviceArgsBuilder
    {
        /// <summary>
        /// Resolved method handles for the module; the constructor obtains them through the module
        /// cache.
        /// </summary>
        private readonly Assets assets;
        private readonly ReflectionObjectBuilder reflectionObjectBuilder;

        /// <summary>
        /// Looks up the AdviceArgs.DeclarationIdentifier setter and the DeclarationIdentifier
        /// constructor that takes one argument, so that emitted calls refer to them in this module.
        /// </summary>
        private class Assets
        {
            public readonly IMethod SetDeclarationIdentifierMethod;
            public readonly IMethod DeclarationIdentifierConstructor;

            public Assets( ModuleDeclaration module )
            {
                var adviceArgs = (INamedType) module.FindType( typeof(AdviceArgs) );
                this.SetDeclarationIdentifierMethod = module.FindMethod( adviceArgs, "set_DeclarationIdentifier" );

                this.DeclarationIdentifierConstructor = module.FindMethod(
                    (INamedType) module.FindType( typeof(DeclarationIdentifier) ), ".ctor", 1 );
            }
        }

        protected AdviceArgsBuilder( AspectWeaverTask task, ReflectionObjectBuilder reflectionObjectBuilder )
        {
            this.Task = task;
            var module = this.Task.Project.Module;
            // The lookup is handed to the module cache as a factory, so the Assets instance can
            // come from the cache rather than be rebuilt by each builder.
            this.assets = module.Cache.GetItem( () => new Assets( module ) );
            this.reflectionObjectBuilder = reflectionObjectBuilder;
        }

        public AspectWeaverTask Task { get; private set; }

        public void EmitSetDeclarationIdentifier( InstructionWriter instructionWriter, ILocalStorage adviceArgsLocal,
                                                  IMetadataDeclaration declaration )
        {
            DeclarationIdentifier declarationId =
                DeclarationIdentifierGenerator.GetDeclarationIdentifer( declaration );

            // Stack sequence: the args instance goes first, then the 64-bit identifier value,
            // which newobj consumes to build a DeclarationIdentifier. The call then consumes the
            // instance and the new identifier to invoke the setter. The instance must sit below
            // the argument, so this order is required.
            adviceArgsLocal.EmitLoad( instructionWriter );
            instructionWriter.EmitInstructionInt64( OpCodeNumber.Ldc_I8, declarationId.Value );
            instructionWriter.EmitInstructionMethod( OpCodeNumber.Newobj, assets.DeclarationIdentifierConstructor );
            instructionWriter.EmitInstructionMethod( OpCodeNumber.Call, assets.SetDeclarationIdentifierMethod );
        }

        public void EmitLoadReflectionObject( AspectWeaverInstance aspectWeaverInstance,
                                              PostSharp.Sdk.CodeModel.MetadataDeclaration declaration,
                                              IType declaringType, InstructionWriter writer )
        {
            // Cacheable reflection objects are read from a static field that the weaver instance
            // provides. Any other object is built inline by emitted code at each use.
            if ( reflectionObjectBuilder.IsCacheable( declaration, declaringType ) )
            {
                IField field =
                    aspectWeaverInstance.GetRuntimeReflectionObjectField( reflectionObjectBuilder, declaration,
                                                                          declaringType );

                // The field reference is converted to its canonical generic instance before ldsfld
                // loads it.
                field = field.GetCanonicalGenericInstance();

                writer.EmitInstructionField( OpCodeNumber.Ldsfld, field );
            }
            else
            {
                reflectionObjectBuilder.EmitLoadRuntimeReflectionObject( declaration, declaringType, writer );
            }
        }
    }
}
