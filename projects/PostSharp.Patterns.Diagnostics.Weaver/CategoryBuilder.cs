using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Patterns.Diagnostics.Weaver.Logging
{
    /// <summary>
    /// The source (the logging category) of the records of a type in the role of a profile, for the code woven by the
    /// logging transformations (written from their calls): a static field of the module's <c>LoggingSources</c> type
    /// holds the type's <see cref="LoggingAbstractSource"/>, given by the profile (<see cref="LoggingProfile.GetAbstractSource"/>);
    /// the woven code reads from it the state of the source (<see cref="LoggingSourceLocalState"/>) and whether a level is
    /// enabled.
    /// </summary>
    internal sealed class CategoryBuilder
    {
        private readonly LoggingAspectTransformationBase.LoggingAssets assets;
        private readonly FieldDefDeclaration sourceField;

        public CategoryBuilder( LoggingAspectTransformationBase.LoggingAssets assets, ModuleDeclaration module, ITypeSignature type, string typeName,
                                string profileName, IField profileField )
        {
            this.assets = assets;

            StaticFieldTypeBuilder sourcesType = module.Cache.GetItem( () => new SourcesType( module ) ).Builder;
            IMethod getTypeFromHandleMethod = module.FindMethod( (INamedType) module.Cache.GetType( typeof(System.Type) ), "GetTypeFromHandle" );

            this.sourceField = sourcesType.CreateField(
                assets.LoggingAbstractSourceType,
                profileName + ":" + typeName,
                writer =>
                {
                    writer.EmitInstructionField( OpCodeNumber.Ldsfld, profileField );
                    writer.EmitInstructionType( OpCodeNumber.Ldtoken, type );
                    writer.EmitInstructionMethod( OpCodeNumber.Call, getTypeFromHandleMethod );
                    writer.EmitInstructionMethod( OpCodeNumber.Callvirt, assets.LoggingProfileGetSourceMethod );
                } );
        }

        /// <summary>
        /// Emits code that stores the state of the source into <paramref name="statusLocal"/>: its state in the current
        /// context (its context-local verbosity) when <paramref name="allowDynamicEnabling"/>, else the state of the source
        /// alone.
        /// </summary>
        public void EmitGetStatus( InstructionWriter writer, bool allowDynamicEnabling, ILocalStorage statusLocal )
        {
            statusLocal.EmitStore( writer, w =>
            {
                w.EmitInstructionField( OpCodeNumber.Ldsfld, this.sourceField );
                w.EmitInstructionMethod( OpCodeNumber.Callvirt,
                                         allowDynamicEnabling ? this.assets.LoggingAbstractSourceGetStatusMethod : this.assets.LoggingAbstractSourceStaticStatusGetter );
            } );
        }

        /// <summary>
        /// Emits code that pushes whether records of a level are enabled, from the state in <paramref name="statusLocal"/>
        /// (stored first unless <paramref name="statusStored"/>).
        /// </summary>
        public void EmitGetIsEnabled( InstructionWriter writer, LogLevel level, bool allowDynamicEnabling, ILocalStorage statusLocal, bool statusStored )
        {
            if ( !statusStored )
            {
                this.EmitGetStatus( writer, allowDynamicEnabling, statusLocal );
            }

            statusLocal.EmitLoadAddress( writer );
            writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, (int) level );
            writer.EmitInstructionMethod( OpCodeNumber.Call, this.assets.LoggingSourceLocalStateIsEnabledMethod );
        }

        /// <summary>
        /// Emits code that pushes the type source of the state in <paramref name="statusLocal"/>.
        /// </summary>
        public void EmitGetSource( InstructionWriter writer, ILocalStorage statusLocal )
        {
            statusLocal.EmitLoadAddress( writer );
            writer.EmitInstructionMethod( OpCodeNumber.Call, this.assets.LoggingSourceLocalStateSourceGetter );
        }

        /// <summary>
        /// The type of the module that holds the sources (one per module).
        /// </summary>
        private sealed class SourcesType
        {
            public SourcesType( ModuleDeclaration module )
            {
                this.Builder = new StaticFieldTypeBuilder( module, "LoggingSources" );
            }

            public StaticFieldTypeBuilder Builder { get; }
        }
    }
}
