/*
 * Serializes aspect instances into managed resources, using one resource and one static object[]
 * field per serializer type. This covers only aspects that need a runtime instance and name a
 * serializer other than MsilAspectSerializer. Initialize must run before Execute to obtain the
 * weaver task and the two services. Execute assigns each aspect its serializer's array field and
 * an index into it, which AspectInitializationClient later reads. It then writes each resource and
 * registers a static initializer on the global implementation-details type. That initializer
 * deserializes every resource back into its field. The file also declares a serializable exception
 * type with the standard constructors.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace PostSharp.Sdk.AspectWeaver
{
    internal sealed class AspectSerializationTask : Task
    {
        /// <summary>
        /// Keyed by serializer type, so all aspects sharing a serializer share one array field, one
        /// resource and one serializer instance.
        /// </summary>
        private readonly Dictionary<Type, SerializerSensitiveData> serializerSensitiveDatas = new Dictionary<Type, SerializerSensitiveData>();

        private AspectWeaverTask aspectWeaverTask;
        private ITypeInitializationService typeInitializationService;
        private IMetadataEmitterService metadataEmitterService;

        protected override void Initialize()
        {
            this.aspectWeaverTask = this.Project.GetTask<AspectWeaverTask>();
            this.typeInitializationService = this.Project.GetService<ITypeInitializationService>();
            this.metadataEmitterService = this.Project.GetService<IMetadataEmitterService>();
        }

        public override bool Execute()
        {
            // With no aspects nothing is serialized and no initializer is registered.
            if (this.aspectWeaverTask.Aspects.Count == 0)
                return true;

            // Fills serializerSensitiveDatas, which the registered client reads later when it
            // emits the static initializer.
            this.SerializeAspects();

            this.typeInitializationService.TypeInitializationManager.RegisterClient(this.aspectWeaverTask.GlobalImplementationDetailsType.ImplementationType,
                new SerializerInitializationClient(this), TypeInitializationClientScopes.Static);

            return true;
        }

        /// <summary>
        /// Starts at 1 and grows by one per new serializer type, so resource names are built from
        /// "Aspects1", "Aspects2", and so on.
        /// </summary>
        private int nextResourceId = 1;

        private void InitializeAspectSerializer(AspectWeaverInstance aspectWeaverInstance)
        {
            // Aspects skipped here get no SerializationData, so AspectInitializationClient falls
            // back to their construction code.
            if (!aspectWeaverInstance.AspectWeaver.RequiresRuntimeInstance)
                return;

            Type serializerType = aspectWeaverInstance.GetSerializerType();

            if (serializerType == typeof(MsilAspectSerializer) || serializerType == null)
            {
                return;
            }

            SerializerSensitiveData serializerDataStruct;
            if (!this.serializerSensitiveDatas.TryGetValue(serializerType, out serializerDataStruct))
            {
                // The entry is added before validation, so errors for an invalid serializer type
                // are reported once, and later aspects using that type reuse the entry.
                serializerDataStruct = new SerializerSensitiveData();

                this.serializerSensitiveDatas.Add(serializerType, serializerDataStruct);

                // A type that does not derive from AspectSerializer reports LA0021, and processing
                // of the entry continues.
                if (!typeof(AspectSerializer).IsAssignableFrom(serializerType))
                {
                    AspectWeaverMessageSource.Instance.Write(serializerType, SeverityType.Error, "LA0021",
                        new object[] { serializerType, aspectWeaverInstance.AspectWeaver.AspectType });
                }

                // Only a public parameterless constructor is accepted, because the same lookup is
                // used to emit the newobj in the static initializer.
                ConstructorInfo constructor = serializerType.GetConstructor(Type.EmptyTypes);
                if (constructor == null)
                {
                    AspectWeaverMessageSource.Instance.Write(serializerType, SeverityType.Error, "LA0022",
                        new object[] { serializerType, aspectWeaverInstance.AspectWeaver.AspectType });
                }
                else
                {
                    serializerDataStruct.Serializer = (AspectSerializer)constructor.Invoke(null);
                }

                ModuleDeclaration module = this.Project.Module;

                // The name uses the dictionary count after the add, so the first serializer type
                // gets "aspects1" and the second "aspects2".
                serializerDataStruct.ArrayField = new FieldDefDeclaration
                                                      {
                                                          Attributes = FieldAttributes.FamANDAssem | FieldAttributes.InitOnly | FieldAttributes.Private
                                                                       | FieldAttributes.Static,
                                                          Name = "aspects" + this.serializerSensitiveDatas.Count,
                                                          FieldType = module.Cache.GetType(typeof (object[]))
                                                      };

                this.aspectWeaverTask.GlobalImplementationDetailsType.ImplementationType.Fields.Add(serializerDataStruct.ArrayField);


                serializerDataStruct.ResourceName =
                    ImplementationNameGenerator.GetImplementationResourceName(module,
                                                                              string.Format(CultureInfo.InvariantCulture,
                                                                                            "Aspects{0}", this.nextResourceId));
                this.nextResourceId++;
            }

            // The index is the count before adding, so the first aspect for a serializer gets 0
            // and the second gets 1. This matches each aspect's position in AspectInstances and in
            // the array passed to Serialize.
            aspectWeaverInstance.SerializationData = new AspectSerializationData(serializerDataStruct.AspectInstances.Count, serializerDataStruct.ArrayField);
            serializerDataStruct.AspectInstances.Add(aspectWeaverInstance.Aspect);
        }

        private bool SerializeAspects()
        {
            this.aspectWeaverTask.Aspects.Visit((_, aspectInstance) =>
            {
                this.InitializeAspectSerializer(aspectInstance);

                return true;
            });


            foreach (SerializerSensitiveData serializerSensitiveData in this.serializerSensitiveDatas.Values)
            {
                // The stream must stay readable after Serialize, because the resource reads it
                // later through ContentStreamProvider; that is why Close is overridden to do
                // nothing.
                Stream stream = new MemoryStreamIgnoringClose();

                ManifestResourceDeclaration resource = new ManifestResourceDeclaration
                                                           {
                                                               Name = serializerSensitiveData.ResourceName,
                                                               IsPublic = true,
                                                               ContentStreamProvider = () => stream
                                                           };

                try
                {
                    IAspect [] aspectInstances = serializerSensitiveData.AspectInstances.ToArray();
                    serializerSensitiveData.Serializer.Serialize(aspectInstances, stream, this.metadataEmitterService);
                }
                catch (Exception e)
                {
                    // On failure, LA0001 carries the message and fatal PS0122 carries the full
                    // exception. The method returns false at once, so this resource and any
                    // remaining ones are not added.
                    AspectWeaverMessageSource.Instance.Write(this.Project, SeverityType.Error, "LA0001", e.Message);
                    CoreMessageSource.Instance.Write(this.Project, SeverityType.Fatal, "PS0122", e.ToString());
                    return false;
                }

                // Rewinds so that the resource content is read from the start.
                stream.Seek(0, SeekOrigin.Begin);

                this.Project.Module.AssemblyManifest.Resources.Add(resource);
            }


            return true;
        }

        /// <summary>
        /// Per-serializer state: the aspects in array order, the static field that receives the
        /// deserialized array, the resource name and the serializer instance.
        /// </summary>
        private class SerializerSensitiveData
        {
            public readonly List<IAspect> AspectInstances = new List<IAspect>();
            public FieldDefDeclaration ArrayField;
            public string ResourceName;
            public AspectSerializer Serializer;
        }

        private class MemoryStreamIgnoringClose : MemoryStream
        {
            /// <summary>
            /// Ignoring Close keeps the buffer usable if the serializer closes the stream it was
            /// given.
            /// </summary>
            public override void Close() {}
        }

        /// <summary>
        /// Runs in static scope on the implementation-details type and provides the
        /// "AspectInfrastructure" role. AspectInitializationClient orders itself after that role.
        /// </summary>
        private class SerializerInitializationClient : ITypeInitializationClient, IAspectDependencyObject
        {
            private readonly AspectSerializationTask parent;

            private static readonly AspectDependencyCollection dependencies =
                new AspectDependencyCollection
                {
                    new ProvideAspectRoleDependency("AspectInfrastructure"),
                };

            public SerializerInitializationClient(AspectSerializationTask parent)
            {
                this.parent = parent;
            }

            public bool HasEffect(string effect)
            {
                return false;
            }

            public IList<AspectDependency> Dependencies
            {
                get { return dependencies; }
            }

            public string GetDisplayName()
            {
                return "Serializer Initialization";
            }

            public bool IsCommutative
            {
                get { return true; }
            }

            /// <summary>
            /// For each serializer, this pushes a new serializer instance as the call target, then
            /// three arguments: the assembly of the implementation-details type, the resource name,
            /// and the metadata emitter's instance field. It then calls the three-parameter
            /// Deserialize and stores the result in the serializer's array field.
            /// </summary>
            public void Emit(InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scope)
            {
                InstructionSequence sequence = block.AddInstructionSequence();
                writer.AttachInstructionSequence(sequence);
                writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                ModuleDeclaration module = block.MethodBody.Module;

                foreach (KeyValuePair<Type, SerializerSensitiveData> pair in this.parent.serializerSensitiveDatas)
                {
                    SerializerSensitiveData data = pair.Value;

                    ConstructorInfo constructor = pair.Key.GetConstructor(Type.EmptyTypes);

                    writer.EmitInstructionMethod(OpCodeNumber.Newobj, module.FindMethod(constructor, BindingOptions.Default));
                    writer.EmitAssemblyOf(this.parent.aspectWeaverTask.GlobalImplementationDetailsType.ImplementationType, this.parent.aspectWeaverTask.Project.TargetFramework);


                    writer.EmitInstructionString(OpCodeNumber.Ldstr, data.ResourceName);
                    // Null is passed instead of the instance field when the metadata emitter has
                    // no items.
                    if (this.parent.metadataEmitterService.HasItems)
                    {
                        writer.EmitInstructionField(OpCodeNumber.Ldsfld, this.parent.metadataEmitterService.InstanceField);
                    }
                    else
                    {
                        writer.EmitInstruction(OpCodeNumber.Ldnull);
                    }

                    writer.EmitInstructionMethod(OpCodeNumber.Call,
                                                 module.FindMethod((INamedType) module.FindType(typeof (AspectSerializer)),
                                                                   "Deserialize", m => m.Parameters.Count == 3));

                    writer.EmitInstructionField(OpCodeNumber.Stsfld, data.ArrayField);
                }
                writer.EmitNopIfNecessary();
                writer.DetachInstructionSequence();
            }

            /// <summary>
            /// Unlike AspectInitializationClient, this client reports beforefieldinit support.
            /// </summary>
            public bool IsBeforeFieldInitSupported
            {
                get { return true; }
            }
        }
    }

    [Serializable]
    public sealed class ReflectionObjectBuilderException : Exception
    {
        public ReflectionObjectBuilderException() {}

        public ReflectionObjectBuilderException(string message) : base(message) {}

        public ReflectionObjectBuilderException(string message, Exception inner) : base(message, inner) {}

        private ReflectionObjectBuilderException(SerializationInfo info, StreamingContext context) : base(info, context) {}
    }
}
