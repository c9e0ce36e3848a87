using System;
using System.Reflection;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Loads the runtime assembly of a type, as the target framework allows.
    /// </summary>
    public static class InstructionWriterAssemblyExtensions
    {
        /// <summary>
        /// Emits the code that pushes the <see cref="Assembly"/> of <paramref name="type"/>: <c>typeof(type).Assembly</c>,
        /// or <c>typeof(type).GetTypeInfo().Assembly</c> on the frameworks whose <see cref="Type"/> has no
        /// <c>Assembly</c> property (portable libraries, .NET Standard 1.x, .NET Core 1.x, Windows Store apps).
        /// </summary>
        public static void EmitAssemblyOf( this InstructionWriter writer, ITypeSignature type, TargetFramework targetFramework )
        {
            ModuleDeclaration module = writer.MethodBody.Module;

            writer.EmitInstructionType( OpCodeNumber.Ldtoken, type );
            writer.EmitInstructionMethod( OpCodeNumber.Call, module.FindMethod( typeof(Type).GetMethod( nameof(Type.GetTypeFromHandle) ), BindingOptions.Default ) );

            if ( HasTypeAssembly( targetFramework ) )
            {
                writer.EmitInstructionMethod( OpCodeNumber.Callvirt,
                                              module.FindMethod( typeof(Type).GetProperty( nameof(Type.Assembly) ).GetGetMethod(), BindingOptions.Default ) );
            }
            else
            {
                writer.EmitInstructionMethod( OpCodeNumber.Call,
                                              module.FindMethod( typeof(IntrospectionExtensions).GetMethod( nameof(IntrospectionExtensions.GetTypeInfo) ),
                                                                 BindingOptions.Default ) );
                writer.EmitInstructionMethod( OpCodeNumber.Callvirt,
                                              module.FindMethod( typeof(TypeInfo).GetProperty( nameof(TypeInfo.Assembly) ).GetGetMethod(), BindingOptions.Default ) );
            }
        }

        private static bool HasTypeAssembly( TargetFramework targetFramework )
        {
            if ( targetFramework == null )
                return true;

            switch ( targetFramework.TargetFrameworkFamily.Value )
            {
                case ".NETPortable":
                case ".NETCore":
                    return false;

                case ".NETStandard":
                case ".NETCoreApp":
                    return targetFramework.Version == null || targetFramework.Version.Major >= 2;

                default:
                    return true;
            }
        }
    }
}
