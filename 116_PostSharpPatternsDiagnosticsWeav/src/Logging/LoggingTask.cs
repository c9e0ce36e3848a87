/*
 * Builds the logging profiles for a woven module and serves them by name through
 * ILoggingProfileService. ReadProfiles runs once, from either GetLoggingProfile or Execute. It
 * merges the three built-in profiles with any "Logging" project elements and gives each profile an
 * index and a static field on a generated type. Execute serializes the profiles in index order
 * into a public manifest resource. Each field's generated initializer reads that resource back
 * with PortableFormatter, takes its element by index and registers it with the runtime repository.
 * In developer mode, Execute also injects a module initializer that passes an expiration time to
 * LoggingServices.
 */
using PostSharp.Extensibility;
using PostSharp.Extensibility.Tasks;
using PostSharp.Patterns.Diagnostics.Configuration;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Serialization;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.WeavingSymbols;
using PostSharp.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Task = PostSharp.Sdk.Extensibility.Task;

namespace PostSharp.Patterns.Diagnostics.Weaver.Logging
{
    /// <summary>
    /// Pairs a profile with its generated static field and its position in the serialized array.
    /// Index must equal the slot Execute writes the profile into, because EmitGetProfile loads the
    /// element at that same index.
    /// </summary>
    class LoggingProfileInfo
    {
        public LoggingProfileInfo( LoggingProfile profile, FieldDefDeclaration field, int index )
        {
            this.Profile = profile;
            this.Field = field;
            this.Index = index;
        }

        public int Index { get; private set; }

        public LoggingProfile Profile { get; private set; }

        public FieldDefDeclaration Field { get; private set; }
    }

    /// <summary>
    /// Exported for the Transform phase, loaded only when requested, and ordered after the
    /// AspectInfrastructure task.
    /// </summary>
    [ExportTask( TaskName = TaskName, Phase = TaskPhase.Transform, LoadOnlyIfRequired = true )]
    [TaskDependency( "AspectInfrastructure" )]
    public class LoggingTask : Task, ILoggingProfileService, ILoggingLicensingService
    {
        [ImportService]
        private IMetadataEmitterService metadataEmitterService;

        [ImportService]
        private ITypeInitializationService typeInitializationService;

        private readonly LoggingBuildTimeConfiguration configuration = new LoggingBuildTimeConfiguration();
        /// <summary>
        /// Null until ReadProfiles has run. Keys ignore case, so a second profile whose name
        /// differs only by case would make Add throw.
        /// </summary>
        private Dictionary<string, LoggingProfileInfo> profileInfos;
        private StaticFieldTypeBuilder staticFieldTypeBuilder;

        /// <summary>
        /// Set by the first EmitGetProfile call. Later calls load this same local instead of
        /// emitting the deserialization again.
        /// </summary>
        private LocalVariableSymbol loggingProfileArrayLocal;
        private IMethod profilesGetter;

        private ITypeSignature loggingProfileType;
        private ITypeSignature loggingProfileArrayType;
        private IMethod registerProfileMethod;
        private string resourceName;

        public const string TaskName = "LoggingTask";

        protected override void Initialize()
        {
            // Resolves the runtime types and methods as references in the module being woven, so
            // emitted IL can call them.
            this.loggingProfileType = this.Project.Module.FindType( typeof( LoggingProfile ) );
            this.loggingProfileArrayType = this.Project.Module.FindType( typeof( LoggingProfile[] ) );
            var loggingServices = this.Project.Module.FindType( typeof( LoggingServices ) );
            var loggingProfileRepositoryType = this.Project.Module.FindType( typeof( LoggingProfileRepository ) );
            this.profilesGetter = this.Project.Module.FindMethod( loggingServices, "get_Profiles" );
            this.registerProfileMethod = this.Project.Module.FindMethod( loggingProfileRepositoryType, "RegisterProfile" );
            // The same name is written by Execute and read back by the IL from
            // EmitDeserializeResources, so the two always agree.
            this.resourceName = ImplementationNameGenerator.GetImplementationResourceName( this.Project.Module, "LoggingProfiles" );

            // Initialize the configuration with default profiles
            this.configuration.Profiles.Add( new LoggingProfile { Name = "Default", DefaultOptions = new LoggingOptions(), ExceptionOptions = new LoggingOptions { Level = LogLevel.Warning } } );
            this.configuration.Profiles.Add( new LoggingProfile { Name = "Exceptions", EnabledRecordKinds = LogRecordKind.MethodException, DefaultOptions = new LoggingOptions { Level = LogLevel.None }, ExceptionOptions = new LoggingOptions { Level = LogLevel.Warning } } );
            this.configuration.Profiles.Add( new LoggingProfile { Name = "Audit", Role = "Audit", DefaultOptions = new LoggingOptions { IncludeThisValue = true, Level = LogLevel.Info }, ExceptionOptions = new LoggingOptions { IncludeThisValue = true, Level = LogLevel.Info }, EnabledRecordKinds = LogRecordKind.MethodEntry | LogRecordKind.MethodSuccess | LogRecordKind.MethodException } );

            // Apply global configuration
            {
                // The property is assigned only when the expression evaluates to a boolean;
                // otherwise developer mode stays false.
                if ( this.Project.TryEvaluateBoolean( "{$LoggingDeveloperMode}", out bool developerModeEnabled ) )
                {
                    this.IsDeveloperModeEnabled = developerModeEnabled;
                }
            }
        }

        public bool IsDeveloperModeEnabled { get; private set; }



        private void ReadProfiles()
        {
            // Makes the method idempotent; a second pass would create duplicate fields and
            // duplicate dictionary keys.
            if ( this.profileInfos != null )
            {
                return;
            }

            XmlToObjectDeserializer deserializer = new XmlToObjectDeserializer( this.Project );
            this.profileInfos = new Dictionary<string, LoggingProfileInfo>( StringComparer.OrdinalIgnoreCase );

            TypeDefDeclaration configurationType = this.Project.Domain.FindTypeDefinition( typeof( LoggingBuildTimeConfiguration ) );

            foreach ( var configurationElement in this.Project.GetExtensionElements( "Logging", "clr-namespace:PostSharp.Patterns.Diagnostics;assembly:PostSharp.Patterns.Diagnostics" ) )
            {
                // Elements that do not deserialize to a LoggingBuildTimeConfiguration are skipped
                // without a message.
                if ( deserializer.DeserializeElement( configurationType, configurationElement.XElement, 0 ) is not LoggingBuildTimeConfiguration configuration )
                {
                    continue;
                }

                this.configuration.Merge( configuration );
            }

            foreach ( LoggingProfile profile in this.configuration.Profiles )
            {
                // The generated type is created when the first profile is processed and shared by
                // every later field.
                if ( this.staticFieldTypeBuilder == null )
                {
                    this.staticFieldTypeBuilder = new StaticFieldTypeBuilder(
                        this.Project.Module,
                        "LoggingProfiles", // Do not change the name of the type!                                        
                        true,
                        this.typeInitializationService.TypeInitializationManager );
                }

                // The index is the count before Add, so profiles are numbered 0, 1, 2 in iteration
                // order. With only the built-ins, Default, Exceptions and Audit get 0, 1 and 2.
                // The lambdas capture this per-iteration local, so each field keeps its own index.
                int index = this.profileInfos.Count;

                // The first delegate emits the field's value, the array element at its index. The
                // second emits registration: it pushes the profiles repository, the profile name,
                // the declaring type's assembly and the field value, then calls RegisterProfile.
                var field = this.staticFieldTypeBuilder.CreateField(
                    this.loggingProfileType,
                    profile.Name,
                    writer => this.EmitGetProfile( writer, index ),
                    ( writer, field ) =>
                    {
                        writer.EmitInstructionMethod( OpCodeNumber.Call, this.profilesGetter );
                        writer.EmitInstructionString( OpCodeNumber.Ldstr, profile.Name );
                        writer.EmitAssemblyOf( writer.MethodBody.Method.DeclaringType, this.Project.TargetFramework );
                        writer.EmitInstructionField( OpCodeNumber.Ldsfld, field );
                        writer.EmitInstructionMethod( OpCodeNumber.Call, this.registerProfileMethod );
                    } );

                LoggingProfileInfo info = new LoggingProfileInfo( profile, field, index );
                this.profileInfos.Add( profile.Name, info );
            }
        }

        LoggingProfileInfo ILoggingProfileService.GetLoggingProfile( SymAspectInstance location, string profileName )
        {
            this.ReadProfiles();

            // A null name selects "Default", and the lookup ignores case, so "default" also
            // matches.
            if ( profileName == null )
            {
                profileName = "Default";
            }

            // On a miss, error DIA004 is written at the aspect's location and the method returns
            // null, so callers must handle a null result.
            if ( !this.profileInfos.TryGetValue( profileName, out var profileInfo ) )
            {
                DiagnosticsMessageSource.Instance.Write( location, SeverityType.Error, "DIA004", profileName );
            }

            return profileInfo;
        }

        private void EmitGetProfile( InstructionWriter writer, int index )
        {
            // The first call defines the local on the current instruction block and emits the
            // deserialization ahead of the element load.
            if ( this.loggingProfileArrayLocal == null )
            {
                this.EmitDeserializeResources( writer );
            }

            // Pushes the array and the index; ldelem then leaves the LoggingProfile at that slot
            // on the stack.
            writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, this.loggingProfileArrayLocal );
            writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, index );
            writer.EmitInstructionType( OpCodeNumber.Ldelem, this.loggingProfileType );
        }

        /// <inheritdoc />
        public override bool Execute()
        {
            this.ReadProfiles();

            // Each profile is placed by its Index, so the resource order matches the indexes baked
            // into the IL. For example, Audit with Index 2 lands in profiles[2].
            LoggingProfile[] profiles = new LoggingProfile[this.profileInfos.Count];

            foreach ( LoggingProfileInfo profileInfo in this.profileInfos.Values )
            {
                profiles[profileInfo.Index] = profileInfo.Profile;
            }

            // Uses the same metadata emitter service whose instance field the generated IL assigns
            // as the formatter's MetadataDispenser when reading.
            PortableFormatter resourceFormatter = new PortableFormatter {MetadataEmitter = this.metadataEmitterService};

            MemoryStream resourceStream = new MemoryStream();
            resourceFormatter.Serialize( profiles, resourceStream );
            // Rewinds so the stream handed out by the provider starts at the serialized data
            // instead of its end.
            resourceStream.Seek( 0, SeekOrigin.Begin );

            // The provider returns the same MemoryStream instance on every call.
            ManifestResourceDeclaration resourceDeclaration = new ManifestResourceDeclaration
            {
                Name = this.resourceName,
                IsPublic = true,
                ContentStreamProvider = () => resourceStream
            };

            this.Project.Module.AssemblyManifest.Resources.Add( resourceDeclaration );

            // Developer mode writes warning DIA005 with the module name and the expiration in
            // local time, then injects the run-time restriction. Both branches return true.
            if ( this.IsDeveloperModeEnabled )
            {
                DiagnosticsMessageSource.Instance.Write( MessageLocation.Unknown, SeverityType.Warning, "DIA005", this.Project.Module.Name, this.GetExpirationTime().ToLocalTime() );
    
                this.InjectRuntimeRestriction();
                return true;
            }

            return true;
        }

        private void EmitDeserializeResources( InstructionWriter writer )
        {
            // The module owning the method body being written is used to resolve the references
            // the emitted IL needs.
            ModuleDeclaration module = writer.MethodBody.Module;

            // Define local variables
            this.loggingProfileArrayLocal = writer.CurrentInstructionSequence.ParentInstructionBlock.DefineLocalVariable( this.loggingProfileArrayType, "array" );

            // Declare methods we are going to call.
            var getManifestResourceStream = module.FindMethod( module.FindType( typeof( Assembly ) ), "GetManifestResourceStream", 1 );
            var portableFormatterType = module.FindType( typeof( PortableFormatter ) );
            var portableFormatterConstructor = module.FindMethod( portableFormatterType, ".ctor", 0 );
            var portableFormatterDeserializeMethod = module.FindMethod( portableFormatterType, "Deserialize" );
            var portableFormatterMetadataDispenserSetter = module.FindMethod( portableFormatterType, "set_MetadataDispenser" );

            // Write instructions.
            writer.EmitInstructionMethod( OpCodeNumber.Newobj, portableFormatterConstructor );
            // Stack trace: newobj gives [f]; dup gives [f,f]; the setter consumes one copy,
            // leaving [f]. Then [f,asm], [f,asm,name], and GetManifestResourceStream gives
            // [f,stream]. Deserialize leaves [obj], and castclass and stloc store it as the array.
            writer.EmitInstruction( OpCodeNumber.Dup );
            writer.EmitInstructionField( OpCodeNumber.Ldsfld, this.metadataEmitterService.InstanceField );
            writer.EmitInstructionMethod( OpCodeNumber.Callvirt, portableFormatterMetadataDispenserSetter );
            writer.EmitAssemblyOf( writer.MethodBody.Method.DeclaringType, this.Project.TargetFramework );
            writer.EmitInstructionString( OpCodeNumber.Ldstr, this.resourceName );
            writer.EmitInstructionMethod( OpCodeNumber.Callvirt, getManifestResourceStream );
            writer.EmitInstructionMethod( OpCodeNumber.Call, portableFormatterDeserializeMethod );
            writer.EmitInstructionType( OpCodeNumber.Castclass, this.loggingProfileArrayType );
            writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, this.loggingProfileArrayLocal );
        }



        private void InjectRuntimeRestriction()
        {
            // Registers at module scope, so the call is emitted into module initialization rather
            // than into a particular type's initializer.
            this.typeInitializationService.TypeInitializationManager.RegisterClient( new ModuleInitializer( this ), TypeInitializationClientScopes.Module );
        }

        /// <summary>
        /// Type-initialization client that emits one call to
        /// LoggingServices.SetRuntimeLicenseExpiration, with the expiration computed at build time
        /// as a constant.
        /// </summary>
        private class ModuleInitializer : ITypeInitializationClient
        {
            private readonly LoggingTask parent;

            public ModuleInitializer( LoggingTask parent )
            {
                this.parent = parent;
            }

            bool IAspectDependencyObject.HasEffect( string effect )
            {
                return false;
            }

            string IAspectDependencyObject.GetDisplayName()
            {
                return "Inject run-time enforcement of PostSharp Diagnostics license.";
            }

            /// <summary>
            /// Declares no dependencies and reports no effects; IsCommutative lets it be ordered
            /// freely relative to other clients.
            /// </summary>
            IList<AspectDependency> IAspectDependencyObject.Dependencies => null;

            bool IAspectDependencyObject.IsCommutative => true;


            void ITypeInitializationClient.Emit( InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scope )
            {
                var module = this.parent.Project.Module;

                // Appends a new sequence after the block's existing content and attaches the
                // writer to it. The writer is detached at the end so it is not left attached to
                // this sequence.
                var instructionSequence = block.AddInstructionSequence( null, NodePosition.After, null );
                writer.AttachInstructionSequence( instructionSequence );

                var setRuntimeLicenseExpirationMethod =
                    module.FindMethod( module.FindType( typeof( LoggingServices ) ), nameof(LoggingServices.SetRuntimeLicenseExpiration));
                // DateTime.ToBinary encodes the ticks together with the Kind, here Utc, as one
                // Int64 constant loaded with ldc.i8.
                writer.EmitInstructionInt64( OpCodeNumber.Ldc_I8, this.parent.GetExpirationTime().ToBinary() );
                writer.EmitInstructionMethod( OpCodeNumber.Call, setRuntimeLicenseExpirationMethod );

                writer.DetachInstructionSequence();
            }

            /// <summary>
            /// Opts out of beforefieldinit initialization.
            /// </summary>
            bool ITypeInitializationClient.IsBeforeFieldInitSupported => false;
        }

        private DateTime GetExpirationTime()
        {
            // A true UsePastRuntimeExpiration gives one day before the current UTC time. A false,
            // missing or non-boolean value gives one day after. Each call reads the clock again,
            // so the warning and the emitted value can differ slightly.
            if ( this.Project.TryEvaluateBoolean( "{$UsePastRuntimeExpiration}", out bool usePastRuntimeExpiration ) && usePastRuntimeExpiration )
            {
                return DateTime.UtcNow.AddDays( -1 );
            }
            else
            {
                return DateTime.UtcNow.AddDays( 1 );
            }
        }
    }
}
