using System;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Extensibility.Compilers;

namespace PostSharp.Patterns.Diagnostics.Weaver.Logging
{
    /// <summary>
    /// Emits the calls that give a record builder (<see cref="RecordBuilders.LogRecordBuilder"/>, in a local variable) what
    /// a record of a method or location shows: the <c>this</c> value, the parameters, the return value and the
    /// exception (written from the calls of the logging transformations). Values go to the generic <c>Set*</c> methods
    /// of the builder, typed by the mapped type of the parameter; a parameter marked <c>[NotLogged]</c> or of type
    /// <c>SecureString</c> goes through the hidden formatter, an <c>out</c> parameter before the call through the out
    /// formatter, a ref struct as a <see cref="Formatters.RefStructSurrogate"/> of its text.
    /// </summary>
    internal sealed class MethodContextFormatter
    {
        private const ReflectionNameOptions typeNameOptions = ReflectionNameOptions.MethodParameterContext;

        private readonly MethodBodyTransformationContext context;
        private readonly LoggingAspectTransformationBase.LoggingAssets assets;
        private readonly MethodDefDeclaration method;
        private readonly StateMachineKind stateMachineKind;
        private readonly LocalVariableSymbol recordBuilderVariable;
        private readonly InstructionWriter writer;
        private readonly ICompilerAdapterService compilerAdapterService;
        private MethodMappingWriter methodMappingWriter;

        public MethodContextFormatter( MethodBodyTransformationContext context, LoggingAspectTransformationBase.LoggingAssets assets,
                                       MethodDefDeclaration method, StateMachineKind stateMachineKind, LocalVariableSymbol recordBuilderVariable,
                                       InstructionWriter writer, ICompilerAdapterService compilerAdapterService )
        {
            this.context = context;
            this.assets = assets;
            this.method = method;
            this.stateMachineKind = stateMachineKind;
            this.recordBuilderVariable = recordBuilderVariable;
            this.writer = writer;
            this.compilerAdapterService = compilerAdapterService;
        }

        private MethodMappingWriter MappingWriter => this.methodMappingWriter ??= this.context.MethodMapping.CreateWriter();

        /// <summary>
        /// Writes what a record of the method shows: with <paramref name="logLines"/> (a record that describes the call),
        /// the <c>this</c> value and the parameters given to the method; on success, the <c>ref</c> and <c>out</c>
        /// parameters and the return value.
        /// </summary>
        public void WriteMethodContext( LoggingOptions options, LogRecordKind recordKind, bool logLines )
        {
            bool isSuccess = recordKind == LogRecordKind.MethodSuccess;

            if ( logLines )
            {
                this.WriteThis( options, this.method.DeclaringType );
            }

            MethodMappingInformation mappingInformation = this.context.MethodMapping.MethodMappingInformation;
            IMethodSignature signature = this.context.MethodMapping.MethodSignature;

            for ( int i = 0; i < signature.ParameterCount; i++ )
            {
                ParameterKind parameterKind = mappingInformation.GetParameterKind( i );
                bool isOut = parameterKind == ParameterKind.ByRefOut;
                bool isByRef = parameterKind == ParameterKind.ByRefOut || parameterKind == ParameterKind.ByRefInOut;

                if ( !( logLines || ( isSuccess && isByRef ) ) )
                {
                    continue;
                }

                if ( !options.IncludeParameterValue && !options.IncludeParameterName && !options.IncludeParameterType )
                {
                    continue;
                }

                ParameterDeclaration parameter = this.method.Parameters[i];
                ITypeSignature type = MapParameterType( signature.GetParameterType( i ), this.context )
                    .GetNakedType( TypeNakingOptions.IgnoreManagedPointers | TypeNakingOptions.IgnoreCustomModifiers );
                string typeName = type.GetReflectionName( typeNameOptions, NameShortener.Instance );
                int index = i;

                IGenericMethodDefinition formatterGetter = null;
                if ( parameter.CustomAttributes.Contains( this.assets.NotLoggedAttributeType ) || type.Equals( this.assets.SecureStringType ) )
                {
                    formatterGetter = this.assets.HiddenFormatterInstanceGetter;
                }
                else if ( isOut && !isSuccess )
                {
                    formatterGetter = this.assets.OutFormatterInstanceGetter;
                }

                this.WriteValue( type, formatterGetter, this.assets.SetParameterMethod, this.assets.SetParameterWithFormatterMethod, w =>
                {
                    w.EmitInstructionInt32( OpCodeNumber.Ldc_I4, index );
                    w.EmitInstructionString( OpCodeNumber.Ldstr, mappingInformation.GetParameterName( index ) );
                    w.EmitInstructionInt32( OpCodeNumber.Ldc_I4, (int) parameterKind );
                    w.EmitInstructionString( OpCodeNumber.Ldstr, typeName );
                }, w => this.MappingWriter.EmitLoadArgument( index, w ), w => this.MappingWriter.EmitLoadArgumentAddress( index, w ) );
            }

            if ( isSuccess && options.IncludeReturnValue && this.stateMachineKind != StateMachineKind.Iterator && this.context.ReturnValueVariable != null )
            {
                this.WriteReturnValue();
            }
        }

        private void WriteReturnValue()
        {
            LocalVariableSymbol returnValue = this.context.ReturnValueVariable;
            ITypeSignature returnType = MapParameterType( returnValue.LocalVariable.Type, this.context );

            if ( returnType.IsIntrinsic( IntrinsicType.Void ) )
            {
                return;
            }

            int tupleSize = returnType.GetTupleSize();

            if ( tupleSize == 0 )
            {
                this.WriteValue( returnType, null, this.assets.SetReturnValueMethod, this.assets.SetReturnValueWithFormatterMethod, w =>
                {
                    w.EmitInstruction( OpCodeNumber.Ldc_I4_0 );
                    w.EmitInstruction( OpCodeNumber.Ldnull );
                    w.EmitInstructionString( OpCodeNumber.Ldstr, returnType.GetReflectionName( typeNameOptions, NameShortener.Instance ) );
                }, w => w.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, returnValue ), w => w.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, returnValue ) );

                return;
            }

            for ( int i = 0; i < tupleSize; i++ )
            {
                int index = i;
                ITypeSignature itemType = ValueTupleHelper.GetTupleItemType( returnType, index );

                this.WriteValue( itemType, null, this.assets.SetReturnValueMethod, this.assets.SetReturnValueWithFormatterMethod, w =>
                {
                    w.EmitInstructionInt32( OpCodeNumber.Ldc_I4, index );
                    w.EmitInstruction( OpCodeNumber.Ldnull );
                    w.EmitInstructionString( OpCodeNumber.Ldstr, itemType.GetReflectionName( typeNameOptions, NameShortener.Instance ) );
                }, w =>
                {
                    w.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, returnValue );
                    ValueTupleHelper.EmitLoadValue( w, returnType, index );
                }, null );
            }
        }

        /// <summary>
        /// Writes a call to a method of the builder taking a value of a type (the instance of the generic method for the
        /// type), optionally through the formatter that <paramref name="formatterGetter"/> gives.
        /// </summary>
        private void WriteValue( ITypeSignature type, IGenericMethodDefinition formatterGetter, IGenericMethodDefinition method,
                                 IGenericMethodDefinition methodWithFormatter, Action<InstructionWriter> emitArguments,
                                 Action<InstructionWriter> emitLoadValue, Action<InstructionWriter> emitLoadAddress )
        {
            if ( this.compilerAdapterService.IsByRefLikeType( type ) )
            {
                if ( emitLoadAddress == null )
                {
                    return;
                }

                ITypeSignature refStructType = type;
                type = this.assets.RefStructSurrogateType;
                emitLoadValue = w => this.EmitLoadRefStructSurrogate( w, emitLoadAddress, refStructType );
                formatterGetter = null;
            }

            this.writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, this.recordBuilderVariable );
            emitArguments( this.writer );
            emitLoadValue( this.writer );

            if ( formatterGetter != null )
            {
                this.writer.EmitInstructionMethod( OpCodeNumber.Call, this.GetFormatterGetter( formatterGetter, type ) );
                this.writer.EmitInstructionMethod( OpCodeNumber.Callvirt, this.assets.GetGenericMethod( methodWithFormatter, type ) );
            }
            else
            {
                this.writer.EmitInstructionMethod( OpCodeNumber.Callvirt, this.assets.GetGenericMethod( method, type ) );
            }
        }

        private IMethod GetFormatterGetter( IGenericMethodDefinition getter, ITypeSignature type )
        {
            // The getter of Instance is a method of a generic type (OutFormatter<T>, HiddenFormatter<T>): its instance
            // for the type is the getter of the type's instance.
            GenericMap genericMap = new GenericMap( this.assets.Module, new[] { type.TranslateType( this.assets.Module ) } );

            return GenericHelper.GetGenericInstance( getter, genericMap );
        }

        /// <summary>
        /// Writes a parameter: the builder is loaded, then <paramref name="emitArguments"/> gives the arguments of
        /// <paramref name="method"/> (a <c>SetParameter</c> method), the value last; <paramref name="parameterType"/> is the
        /// type of the value.
        /// </summary>
        public void WriteParameter( ITypeSignature parameterType, Action<InstructionWriter> emitArguments, IGenericMethodDefinition method )
        {
            this.writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, this.recordBuilderVariable );
            emitArguments( this.writer );
            this.writer.EmitInstructionMethod( OpCodeNumber.Callvirt, this.assets.GetGenericMethod( method, parameterType ) );
        }

        /// <summary>
        /// Writes the <c>this</c> value of an instance member when the options include it.
        /// </summary>
        public void WriteThis( LoggingOptions options, TypeDefDeclaration declaringType )
        {
            MethodMapping mapping = this.context.MethodMapping;

            if ( !options.IncludeThisValue || mapping.MethodMappingInformation.IsStatic )
            {
                return;
            }

            // An instance of a value type is loaded boxed.
            ITypeSignature type = mapping.IsValueType ? this.assets.Module.Cache.GetType( typeof(object) ) : mapping.InstanceType;

            this.writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, this.recordBuilderVariable );
            this.MappingWriter.EmitLoadInstance( false, this.writer );
            this.writer.EmitInstructionMethod( OpCodeNumber.Callvirt, this.assets.GetGenericMethod( this.assets.SetThisMethod, type ) );
        }

        /// <summary>
        /// Writes the exception of an exception record.
        /// </summary>
        public void WriteException( LocalVariableSymbol exceptionVariable )
        {
            if ( exceptionVariable == null )
            {
                return;
            }

            this.writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, this.recordBuilderVariable );
            this.writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, exceptionVariable );
            this.writer.EmitInstructionMethod( OpCodeNumber.Callvirt, this.assets.SetExceptionMethod );
        }

        /// <summary>
        /// Emits a <see cref="Formatters.RefStructSurrogate"/> of a value of a ref struct (which cannot be a generic
        /// argument): the text of the value, whose address <paramref name="emitLoadAddress"/> loads.
        /// </summary>
        public void EmitLoadRefStructSurrogate( InstructionWriter w, Action<InstructionWriter> emitLoadAddress, ITypeSignature type )
        {
            IMethod toStringMethod = this.assets.Module.FindMethod( (INamedType) this.assets.Module.Cache.GetType( typeof(object) ), "ToString" );

            emitLoadAddress( w );
            w.EmitPrefixType( OpCodeNumber.Constrained, type );
            w.EmitInstructionMethod( OpCodeNumber.Callvirt, toStringMethod );
            w.EmitInstructionMethod( OpCodeNumber.Newobj, this.assets.RefStructSurrogateConstructor );
        }

        /// <summary>
        /// Maps a type of the original method to the method being woven (its generic parameters, in a state machine those
        /// of the state machine's type).
        /// </summary>
        public static ITypeSignature MapParameterType( ITypeSignature type, MethodBodyTransformationContext context )
            => type.MapGenericArguments( context.MethodMapping.GenericMap );

        /// <summary>
        /// Gets the name of a type under which its records are logged (the full name, or without namespaces when
        /// <paramref name="shortNames"/>).
        /// </summary>
        public static string GetTypeName( TypeDefDeclaration type, bool shortNames )
            => type.GetReflectionName( ReflectionNameOptions.None, shortNames ? NameShortener.Instance : NameMapper.Default );

        /// <summary>
        /// Names declarations without their namespace.
        /// </summary>
        internal sealed class NameShortener : NameMapper
        {
            public static readonly NameShortener Instance = new NameShortener();

            private NameShortener()
            {
            }

            public override string GetName( INamedMetadataDeclaration declaration, ReflectionNameOptions options )
            {
                string name = base.GetName( declaration, options );
                int dot = name.LastIndexOf( '.' );

                return dot < 0 ? name : name.Substring( dot + 1 );
            }
        }
    }
}
