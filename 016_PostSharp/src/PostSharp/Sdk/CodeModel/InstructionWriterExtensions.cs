using System;
using System.Globalization;
using System.Reflection;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Contains some helper methods that emit instructions.
    /// </summary>
    public static class InstructionWriterExtensions
    {
        /// <summary>
        /// Emits a call to <see cref="Type.GetTypeFromHandle"/> to build a <see cref="Type"/> instance for a given type.
        /// </summary>
        /// <param name="writer">Instruction writer to use. It must have you attached an instruction sequence and navigated to its end.</param>
        /// <param name="type"><see cref="Type"/> for which a <see cref="Type"/> instance should be built.</param>
        public static void EmitTypeOf(this BaseInstructionWriter writer, ITypeSignature type)
        {
            ModuleDeclaration module = writer.MethodBody.Module;


            writer.EmitInstructionType( OpCodeNumber.Ldtoken, type );
            writer.EmitInstructionMethod( OpCodeNumber.Call, module.Cache.GetItem( module.Cache.TypeGetTypeFromHandle ) );
        }

        /// <summary>
        /// Emits a Console.WriteLine( <em>format</em>, <emph>parameters</emph>.
        /// </summary>
        /// <param name="writer">Instruction writer to use.</param>
        /// <param name="format">Format string.</param>
        /// <param name="parameters">Format arguments.</param>
        public static void EmitWriteLine( this BaseInstructionWriter writer, string format, params object[] parameters )
        {
            ModuleDeclaration module = writer.MethodBody.Module;
            ITypeSignature consoleType = module.FindType( typeof( Console ) );
            TypeDefDeclaration consoleTypedef = consoleType.GetTypeDefinition();

            IMethodSignature writeLineSignature = new MethodSignature( consoleType.Module,
                                                             CallingConvention.Default,
                                                              IntrinsicTypeSignature.GetInstance(IntrinsicType.Void, consoleType.Module ),
                                                              new ITypeSignature[] { IntrinsicTypeSignature.GetInstance(IntrinsicType.String, consoleType.Module ) }, 0 );

            IMethod writeLine = consoleTypedef.FindMethod( "WriteLine", writeLineSignature )
                .GetInstance( module, writer.MethodBody.Method.GetGenericContext( GenericContextOptions.None ) );

            writer.EmitInstructionString( OpCodeNumber.Ldstr, string.Format( CultureInfo.InvariantCulture, format, parameters ) );
            writer.EmitInstructionMethod( OpCodeNumber.Call, writeLine );
        }
    }
}
