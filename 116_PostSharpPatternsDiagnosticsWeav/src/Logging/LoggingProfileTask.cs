/*
 * Gathers logging profiles at build time and makes each one available to woven code. It starts
 * from three built-in profiles and merges in any Logging elements from the project configuration.
 * Each profile gets a static field in one generated type and a fixed index, and Execute serializes
 * all profiles into a public manifest resource in index order. Each field's emitted initializer
 * reads that resource once into a local array and loads the element at the profile's index. A
 * second emitted block registers the field's value under the profile's name, and ReadProfiles runs
 * lazily so GetLoggingProfile and Execute see the same profiles and indices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Serialization;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.WeavingSymbols;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Diagnostics.Weaver.Logging
{
    internal class LoggingProfileTask : Task, ILoggingProfileService
    {
        public const string TaskName = "LoggingProfile";
        /// <summary>
        /// Keyed by profile name ignoring case; stays null until ReadProfiles fills it, which also
        /// marks the reading as done.
        /// </summary>
        private Dictionary<string, LoggingProfileInfo> profileInfos;
        private StaticFieldTypeBuilder staticFieldTypeBuilder;
        private readonly LoggingBuildTimeConfiguration configuration = new LoggingBuildTimeConfiguration();
        /// <summary>
        /// Holds the array deserialized from the resource; defined by the first EmitGetProfile call
        /// and reused by every later one.
        /// </summary>
        private LocalVariableSymbol loggingProfileArrayLocal;
        private IMethod profilesGetter;
        private ITypeSignature loggingProfileType;
        private ITypeSignature loggingProfileArrayType;
        private IMethod registerProfileMethod;
        /// <summary>
        /// Shared by Execute, which writes the resource under this name, and
        /// EmitDeserializeResources, which reads it back at run time.
        /// </summary>
        private string resourceName;

        /// <summary>
        /// Resolves the runtime types and methods the emitted IL refers to, then seeds the
        /// configuration with built-in profiles before ReadProfiles merges the project's Logging
        /// elements into it.
        /// </summary>
        protected override void Initialize()
        {
            this.loggingProfileType = this.Project.Module.FindType(typeof(LoggingProfile));
            this.loggingProfileArrayType = this.Project.Module.FindType(typeof(LoggingProfile[]));
            var loggingServicesType = (INamedType) this.Project.Module.FindType(typeof(LoggingServices));
            var profileRepositoryType = (INamedType) this.Project.Module.FindType(typeof(LoggingProfileRepository));
            this.profilesGetter = this.Project.Module.FindMethod(loggingServicesType, "get_Profiles");
            this.registerProfileMethod = this.Project.Module.FindMethod(profileRepositoryType, "RegisterProfile");
            this.resourceName =
                ImplementationNameGenerator.GetImplementationResourceName(this.Project.Module, "LoggingProfiles");
	        this.configuration.Profiles.Add(new LoggingProfile()
	        {
                Name = "Default",
                DefaultOptions = new LoggingOptions(),
                ExceptionOptions = new LoggingOptions { Level = LogLevel.Warning }
	        } );

            // Records only method exceptions, at Warning; other records are set to LogLevel.None.
            this.configuration.Profiles.Add(new LoggingProfile()
            {
                Name = "Exceptions",
                EnabledRecordKinds = LogRecordKind.MethodException,
                DefaultOptions = new LoggingOptions { Level = LogLevel.None },
                ExceptionOptions = new LoggingOptions { Level = LogLevel.Warning }
            });
	        // Logs successes and exceptions at Info, including the this value in both.
	        this.configuration.Profiles.Add( new LoggingProfile()
	                                             {
		                                             Name = "Audit",
		                                             Role = "Audit",
		                                             DefaultOptions = new LoggingOptions()
		                                                                  {
			                                                                  IncludeThisValue = true,
			                                                                  Level = LogLevel.Info
		                                                                  },
		                                             ExceptionOptions = new LoggingOptions
		                                                                    {
			                                                                    IncludeThisValue = true,
			                                                                    Level = LogLevel.Info
		                                                                    },
                                                    EnabledRecordKinds = LogRecordKind.MethodSuccess | LogRecordKind.MethodException
	                                             } );
        }




        private void ReadProfiles()
        {
            // Later calls return at once, so fields are created only once and indices stay stable.
            if (this.profileInfos != null)
                return;

            var xmlDeserializer = new XmlToObjectDeserializer(this.Project);
            this.profileInfos = new Dictionary<string, LoggingProfileInfo>(StringComparer.OrdinalIgnoreCase);

            TypeDefDeclaration configType = this.Project.Domain.FindTypeDefinition(typeof(LoggingBuildTimeConfiguration));

            foreach ( var element in this.Project.GetExtensionElements( "Logging", InstrumentationProjectConfiguration.XmlNamespace )  )
            {
                var config = (LoggingBuildTimeConfiguration) xmlDeserializer.DeserializeElement(configType, element.XElement, 0);
                
                // Elements that deserialize to null are skipped.
                if (config == null)
                    continue;

                this.configuration.Merge( config );
            }



		    foreach (LoggingProfile profile in this.configuration.Profiles)
		    {
			    // Created once and shared, so every profile's field lands in the same generated
			    // type.
			    if (this.staticFieldTypeBuilder == null)
				    this.staticFieldTypeBuilder = new StaticFieldTypeBuilder(this.Project.Module, "LoggingProfiles", true,
					    this.Project.GetService<ITypeInitializationService>(true).TypeInitializationManager);

			    // The count before Add gives indices 0, 1, 2 and so on in list order; with only
			    // the built-ins, Default is 0, Exceptions 1 and Audit 2. Execute writes each
			    // profile at this position and the initializer reads it from there.
			    int index = this.profileInfos.Count;
			    var field = this.staticFieldTypeBuilder.CreateField(this.loggingProfileType, profile.Name,
					    writer => this.EmitGetProfile(writer, index),
					    (writer, field2) =>
					    {
						    // Builds the arguments in order: the profile repository from
						    // LoggingServices.Profiles, the name, the declaring type's assembly
						    // and the field's value, all consumed by RegisterProfile.
						    writer.EmitInstructionMethod(OpCodeNumber.Call, this.profilesGetter);
						    writer.EmitInstructionString(OpCodeNumber.Ldstr, profile.Name);
						    writer.EmitAssemblyOf(writer.MethodBody.Method.DeclaringType, this.Project.TargetFramework);
						    writer.EmitInstructionField(OpCodeNumber.Ldsfld, field2);
                            writer.EmitInstructionMethod(OpCodeNumber.Call, this.registerProfileMethod);
					    });

			    var info = new LoggingProfileInfo(profile, field, index);
			    // Add throws ArgumentException if two merged profiles have names that are equal
			    // ignoring case.
			    this.profileInfos.Add(profile.Name, info); 
            }

        }

        public LoggingProfileInfo GetLoggingProfile(SymAspectInstance location, string profileName)
        {
            this.ReadProfiles();

            // A null name selects the built-in Default profile.
            if (profileName == null)
                profileName = "Default";

            LoggingProfileInfo profile;
            // An unknown name reports fatal DIA004 at the aspect's location; if Write returns,
            // profile is null here.
            if (!this.profileInfos.TryGetValue(profileName, out profile))
                DiagnosticsMessageSource.Instance.Write(location, SeverityType.Fatal, "DIA004", profileName);

            return profile;
        }

        private void EmitGetProfile(InstructionWriter writer, int index)
        {
            // Only the first call emits the resource read. Later calls load the same local, so
            // they must emit into the method body whose block defined it.
            if (this.loggingProfileArrayLocal == null)
                this.EmitDeserializeResources(writer);

            writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, this.loggingProfileArrayLocal);
            writer.EmitInstructionInt32(OpCodeNumber.Ldc_I4, index);
            // Pushes the LoggingProfile at this profile's index, which becomes the field's initial
            // value.
            writer.EmitInstructionType(OpCodeNumber.Ldelem, this.loggingProfileType);
        }

        public override bool Execute()
        {
            this.ReadProfiles();

            // Each profile goes to its Index, so array positions match the ldelem indices emitted
            // into the field initializers.
            var loggingProfiles = new LoggingProfile[this.profileInfos.Count];
            foreach (var loggingProfileInfo in this.profileInfos.Values)
            {
                loggingProfiles[loggingProfileInfo.Index] = loggingProfileInfo.Profile;
            }


            // Add the resource to the assembly.
            var portableFormatter = new PortableFormatter();
            var serializationStream = new MemoryStream();
            portableFormatter.Serialize(loggingProfiles, serializationStream);
            // Serialize leaves the position at the end, and the provider hands out this same
            // stream, so it is rewound for the resource to be read from the start.
            serializationStream.Seek(0, SeekOrigin.Begin);

            var resource = new ManifestResourceDeclaration
                               {
                                   Name = this.resourceName,
                                   IsPublic = true,
                                   ContentStreamProvider = () => serializationStream
                               };

            this.Project.Module.AssemblyManifest.Resources.Add(resource);

            return base.Execute();
        }

        private void EmitDeserializeResources(InstructionWriter writer)
        {
            ModuleDeclaration runtimeModule = writer.MethodBody.Module;

            // Defined on the block around the current sequence, so the first initializer stores it
            // and later initializers in that body can load it.
            this.loggingProfileArrayLocal =
                writer.CurrentInstructionSequence.ParentInstructionBlock.DefineLocalVariable(this.loggingProfileArrayType, "array");

            IMethod getManifestResourceStreamMethod = runtimeModule.FindMethod(
                (INamedType) runtimeModule.FindType(typeof (Assembly)), "GetManifestResourceStream", 1);

            var portableFormatterType =
                (INamedType) runtimeModule.FindType(typeof (PortableFormatter));
            IMethod constructorMethod = runtimeModule.FindMethod(portableFormatterType, ".ctor", 0);
            IMethod deserializeMethod = runtimeModule.FindMethod(portableFormatterType, "Deserialize");

            // Stack trace: formatter, assembly, name; GetManifestResourceStream leaves formatter
            // and stream; Deserialize returns an object, which is cast to LoggingProfile[] and
            // stored.
            writer.EmitInstructionMethod(OpCodeNumber.Newobj, constructorMethod);
            writer.EmitAssemblyOf(writer.MethodBody.Method.DeclaringType, this.Project.TargetFramework);
            writer.EmitInstructionString(OpCodeNumber.Ldstr, this.resourceName);
            writer.EmitInstructionMethod(OpCodeNumber.Callvirt, getManifestResourceStreamMethod);
            writer.EmitInstructionMethod(OpCodeNumber.Call, deserializeMethod);
            writer.EmitInstructionType(OpCodeNumber.Castclass, this.loggingProfileArrayType);
            writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, this.loggingProfileArrayLocal);
        }
    }
}
