using System;
using System.Reflection;
using System.Text;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Names and binding contexts of <see cref="IAssemblyName"/>s.
    /// </summary>
    public static class AssemblyNameExtensions
    {
        /// <summary>
        /// Gets the same name in another binding context (the name itself when it is already in that context).
        /// </summary>
        public static IAssemblyName SetBindingContext( this IAssemblyName assemblyName, BindingContext bindingContext )
        {
            if ( assemblyName.BindingContext == bindingContext )
                return assemblyName;

            return AssemblyNameWrapper.GetWrapper( ToAssemblyName( assemblyName ), bindingContext, false );
        }

        /// <summary>
        /// Gets the same name with another processor architecture (the name itself when it already has it).
        /// </summary>
        public static IAssemblyName SetProcessorArchitecture( this IAssemblyName assemblyName, AssemblyProcessorArchitecture processorArchitecture )
        {
            if ( assemblyName.ProcessorArchitecture == processorArchitecture )
                return assemblyName;

            AssemblyName result = ToAssemblyName( assemblyName );
            result.ProcessorArchitecture = (ProcessorArchitecture) processorArchitecture;
            return AssemblyNameWrapper.GetWrapper( result, assemblyName.BindingContext, false );
        }

        /// <summary>
        /// Gets the value of <c>processorArchitecture=</c> in a display name.
        /// </summary>
        public static string ToAssemblyNameString( this AssemblyProcessorArchitecture processorArchitecture )
            => processorArchitecture switch
            {
                AssemblyProcessorArchitecture.MSIL => "MSIL",
                AssemblyProcessorArchitecture.X86 => "x86",
                AssemblyProcessorArchitecture.IA64 => "IA64",
                AssemblyProcessorArchitecture.Amd64 => "AMD64",
                AssemblyProcessorArchitecture.Arm => "ARM",
                AssemblyProcessorArchitecture.Arm64 => "ARM64",
                _ => "None"
            };

        /// <summary>
        /// Gets the display name: name, version, culture and public key token.
        /// </summary>
        public static string GetFullName( this IAssemblyName assemblyName )
        {
            StringBuilder builder = new StringBuilder( assemblyName.Name );
            if ( assemblyName.Version != null )
                builder.Append( ", Version=" ).Append( assemblyName.Version );
            builder.Append( ", Culture=" ).Append( string.IsNullOrEmpty( assemblyName.Culture ) ? "neutral" : assemblyName.Culture );
            builder.Append( ", PublicKeyToken=" );
            byte[] token = assemblyName.GetPublicKeyToken();
            if ( token == null || token.Length == 0 )
            {
                builder.Append( "null" );
            }
            else
            {
                foreach ( byte b in token )
                    builder.Append( b.ToString( "x2" ) );
            }

            return builder.ToString();
        }

        /// <summary>
        /// Gets the identity that the binder compares: the display name.
        /// </summary>
        public static string GetBindingIdentity( this IAssemblyName assemblyName ) => assemblyName.GetFullName();

        /// <summary>
        /// Gets the name as written in a reference.
        /// </summary>
        public static string GetReferenceName( this IAssemblyName assemblyName ) => assemblyName.GetFullName();

        private static AssemblyName ToAssemblyName( IAssemblyName assemblyName )
        {
            AssemblyName result = new AssemblyName( assemblyName.Name ) { Version = assemblyName.Version, CultureName = assemblyName.Culture ?? "" };
            byte[] token = assemblyName.GetPublicKeyToken();
            result.SetPublicKeyToken( token ?? Array.Empty<byte>() );
            if ( assemblyName.IsRetargetable )
                result.Flags |= AssemblyNameFlags.Retargetable;
            if ( assemblyName.ProcessorArchitecture <= AssemblyProcessorArchitecture.Arm )
                result.ProcessorArchitecture = (ProcessorArchitecture) assemblyName.ProcessorArchitecture;
            return result;
        }
    }
}
