/*
 * Assigns small integer indexes to metadata objects that the weaver wants to read at run time, and
 * emits a sealed helper type that returns those objects by index. Callers reach the task through
 * the IMetadataEmitterService that GetServices yields, and GetMetadataIndex records each new
 * object in a dictionary the task owns. The helper type and its static Instance field are created
 * the first time an index or the field is requested. Execute then adds a GetMetadata(int) method
 * built as a switch over the recorded indexes, and a static constructor that fills Instance, so
 * entries recorded after Execute are not emitted.
 */
using System;
using System.Reflection;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// That interface participates in the implementation of the <see cref="MetadataEmitterTask"/>.
    /// </summary>
    internal interface IMetadataEmitterService : IService, IMetadataEmitter
    {
        /// <summary>
        /// Returns the 1-based position of the metadata in the emitted dispenser, adding it on
        /// first request; 0 is never returned because the generated switch maps 0 to null.
        /// </summary>
        int GetMetadataIndex( object metadata );

        bool HasItems { get; }

        /// <summary>
        /// Static field of the generated type; reading it creates that type if it does not exist
        /// yet.
        /// </summary>
        FieldDefDeclaration InstanceField { get; }
    }

    internal sealed class MetadataEmitterTask : Task, IServiceProvider<IMetadataEmitterService>
    {
        /// <summary>
        /// Stays null until the first index or InstanceField request; Execute emits nothing while
        /// it is null.
        /// </summary>
        private TypeDefDeclaration implementationTypeDef;

        /// <summary>
        /// Represents the static field of the helper type that holds its instance.
        /// </summary>
        private FieldDefDeclaration instanceField;

        private readonly MetadataEmitterTask.MetadataEmitter metadataEmitter;

        /// <summary>
        /// Keys are metadata objects and values are their switch positions, which run contiguously
        /// from 1 to Count because entries are only ever added.
        /// </summary>
        private readonly Dictionary<object, int> metadataIndex = new Dictionary<object, int>();

        public MetadataEmitterTask()
        {
            // The emitter works on this task's fields directly, so both views share one dictionary
            // and one helper type.
            this.metadataEmitter = new MetadataEmitter( this );
        }

        /// <summary>
        /// Implementation of the <see cref="IMetadataEmitterService"/> interface.
        /// </summary>
        private class MetadataEmitter : IMetadataEmitterService, IMetadataEmitter
        {
            private readonly MetadataEmitterTask task;

            public MetadataEmitter( MetadataEmitterTask task )
            {
                this.task = task;
            }

            public int GetMetadataIndex( object metadata )
            {
                int index;
                // An object already in the dictionary returns its earlier index without repeating
                // the checks below.
                if ( !this.task.metadataIndex.TryGetValue( metadata, out index ) )
                {
                    // If the metadata could not be converted into a serial expression, throw the error.
                    Exception serializationError = SerializationServices.GetSerializationException( metadata );
                    if ( serializationError != null )
                        throw serializationError;

                    // The helper type is created before the declaration check, so a lookup that
                    // throws below can still leave the type in the module.
                    if ( this.task.instanceField == null )
                        this.task.CreateImplementationType();

                    // Verify that we have a valid declaration.
                    MetadataDeclaration declaration;
                    TokenType tokenType;

                    if (
                        !this.task.Project.Module.FindDeclaration( metadata, out declaration, out tokenType ) )
                        throw new MetadataEmitterException( String.Format( "Cannot find declaration for {0} for metadata-emitting purposes.",
                                                                           metadata ) );


                    // Count is read before Add, so the first object gets 1, the second 2, and so
                    // on; these values index the switch targets built in
                    // ImplementDispenserInterface.
                    index = this.task.metadataIndex.Count + 1;
                    this.task.metadataIndex.Add( metadata, index );
                }

                return index;
            }


            public bool HasItems
            {
                // True once at least one object has been indexed; a request for InstanceField
                // alone does not make it true.
                get { return this.task.metadataIndex.Count > 0; }
            }

            public FieldDefDeclaration InstanceField
            {
                get
                {
                    if ( this.task.instanceField == null )
                        this.task.CreateImplementationType();

                    return this.task.instanceField;
                }
            }
        }


        /// <summary>
        /// Always reports success; load failures for single objects are reported as messages while
        /// the method body is written.
        /// </summary>
        public override bool Execute()
        {
            if ( this.implementationTypeDef != null )
            {
                ImplementDispenserInterface();
                CreateStaticConstructor();
            }
            return true;
        }


        /// <summary>
        /// Builds a sealed type deriving from object, with a public static Instance field typed as
        /// the helper type itself.
        /// </summary>
        private void CreateImplementationType()
        {
            ModuleDeclaration module = this.Project.Module;

            // We have to create the helper type.
            this.implementationTypeDef = new TypeDefDeclaration();
            this.implementationTypeDef.Attributes = TypeAttributes.Sealed;
            this.implementationTypeDef.BaseType = module.Cache.GetType( typeof(object) );
            // The name is produced by the generator from the module and the base name rather than
            // being fixed.
            this.implementationTypeDef.Name = ImplementationNameGenerator.GetImplementationTypeName( module, "MetadataDispenser" );
            module.Types.Add( this.implementationTypeDef );
            CompilerGeneratedAttributeHelper.AddAttributes( this.implementationTypeDef );

            this.instanceField = new FieldDefDeclaration();
            this.instanceField.Attributes = FieldAttributes.Public | FieldAttributes.Static;
            this.instanceField.Name = "Instance";
            this.instanceField.FieldType = implementationTypeDef;
            this.implementationTypeDef.Fields.Add( this.instanceField );
        }

        private void CreateStaticConstructor()
        {
            MethodDefDeclaration staticConstructor = new MethodDefDeclaration();
            staticConstructor.Attributes = MethodAttributes.SpecialName | MethodAttributes.RTSpecialName | MethodAttributes.Static |
                                    MethodAttributes.Public;
            staticConstructor.Name = ".cctor";
            this.implementationTypeDef.Methods.Add( staticConstructor );
            staticConstructor.ReturnParameter = ParameterDeclaration.CreateReturnParameter( this.implementationTypeDef.Module.Cache.GetIntrinsic( IntrinsicType.Void ) );

            staticConstructor.MethodBody.RootInstructionBlock = staticConstructor.MethodBody.CreateInstructionBlock();

            InstructionSequence sequence = staticConstructor.MethodBody.RootInstructionBlock.AddInstructionSequence( null,
                NodePosition.After,
                null );

            using ( InstructionWriter instructionWriter = InstructionWriter.GetInstance() )
            {
                instructionWriter.AttachInstructionSequence( sequence );

                // With no indexed objects, the constructor only returns, so Instance remains null
                // and no instance constructor is added.
                if ( this.metadataIndex.Count > 0 )
                {
                    // A private default constructor is added only here, and the new object is
                    // stored in Instance.
                    MethodDefDeclaration constructor = CreateInstanceConstructor();
                    instructionWriter.EmitInstructionMethod( OpCodeNumber.Newobj, constructor );
                    instructionWriter.EmitInstructionField( OpCodeNumber.Stsfld, this.instanceField );
                }

                instructionWriter.EmitInstruction( OpCodeNumber.Ret );
                instructionWriter.DetachInstructionSequence();
            }
        }

        private MethodDefDeclaration CreateInstanceConstructor()
        {
            return
                ConstructorBuilder.CreateDefaultConstructor( this.implementationTypeDef,
                                                             MethodAttributes.Private );
        }


        /// <summary>
        /// Declares the helper type as an implementation of IMetadataDispenser and writes
        /// GetMetadata(int index), returning object, as a switch on index.
        /// </summary>
        private void ImplementDispenserInterface()
        {
            ModuleDeclaration m = this.implementationTypeDef.Module;

            // Implements the IMetadataDispenser interface.
            this.implementationTypeDef.InterfaceImplementations.Add(this.Project.Module.FindType(typeof(IMetadataDispenser)).ToType());

            MethodDefDeclaration method = new MethodDefDeclaration();
            method.Name = "GetMetadata";
            method.Attributes = MethodAttributes.Public | MethodAttributes.Virtual;
            method.CallingConvention = CallingConvention.HasThis;
            this.implementationTypeDef.Methods.Add( method );

            method.Parameters.Add( new ParameterDeclaration( 0, "index", m.Cache.GetIntrinsic( IntrinsicType.Int32 ) ) );

            method.ReturnParameter = ParameterDeclaration.CreateReturnParameter( m.Cache.GetIntrinsic( IntrinsicType.Object ) );


            // Implement the method body.
            method.MethodBody.RootInstructionBlock = method.MethodBody.CreateInstructionBlock();

            InstructionSequence sequence = method.MethodBody.RootInstructionBlock.AddInstructionSequence( null,
                                                                                                          NodePosition.After,
                                                                                                          null );

            using ( InstructionWriter writer = InstructionWriter.GetInstance() )
            {
                writer.AttachInstructionSequence( sequence );

                // For this instance method argument 0 is the hidden this, so argument 1 is the
                // index parameter.
                writer.EmitInstruction( OpCodeNumber.Ldarg_1 );
                // One target per position from 0 to Count: with three indexed objects the array
                // has four sequences, for indexes 0, 1, 2 and 3.
                InstructionSequence[] switchSequences = new InstructionSequence[this.metadataIndex.Count + 1];
                for (int i = 0; i < switchSequences.Length; i++)
                {
                    switchSequences[i] = method.MethodBody.RootInstructionBlock.AddInstructionSequence(null,
                                                                                                       NodePosition.After,
                                                                                                       null);
                }

                // The IL switch jumps to the target at the index value; values outside 0 to Count
                // fall through to the next instructions.
                writer.EmitSwitchInstruction( switchSequences );

                // Default case: throw new ArgumentException();
                writer.EmitInstructionMethod( OpCodeNumber.Newobj,
                                              m.FindMethod( (INamedType) m.Cache.GetType( typeof(ArgumentException) ), ".ctor", 0 ) );
                writer.EmitInstruction( OpCodeNumber.Throw );
                writer.DetachInstructionSequence();

                // Case 0: return null
                writer.AttachInstructionSequence( switchSequences[0] );
                writer.EmitInstruction( OpCodeNumber.Ldnull );
                writer.EmitInstruction( OpCodeNumber.Ret );
                writer.DetachInstructionSequence();

                // Case n: return xxx
                foreach ( KeyValuePair<object, int> pair in this.metadataIndex )
                {
                    int position = pair.Value;
                    object metadata = pair.Key;

                    // The dictionary value picks the switch target, so each object's code is
                    // written into the sequence reserved for its index.
                    writer.AttachInstructionSequence( switchSequences[position] );

                    try
                    {
                        // The builder chosen by the runtime type of the object writes IL that
                        // loads the matching reflection object onto the stack.
                        ReflectionObjectBuilder.GetBuilder( metadata.GetType() ).EmitLoadRuntimeReflectionObject( metadata, writer );
                    }
                    catch ( ReflectionObjectBuilderException exception )
                    {
                        // The failure is reported as error LA0131 with no location, and writing
                        // continues with the remaining objects.
                        AspectWeaverMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Error, "LA0131",
                                                             exception.Message );
                    }


                    // Emitted even when the load failed, so every case sequence ends with a
                    // return.
                    writer.EmitInstruction(OpCodeNumber.Ret);
                    writer.DetachInstructionSequence();
                }
            }
        }

        #region IServiceProvider<IMetadataEmitterService> Members

        /// <summary>
        /// Yields the single emitter created in the constructor, so every caller shares the same
        /// indexes and helper type.
        /// </summary>
        IEnumerable<IMetadataEmitterService> IServiceProvider<IMetadataEmitterService>.GetServices()
        {
            yield return metadataEmitter;
        }

        #endregion
    }
}
