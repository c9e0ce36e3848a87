using System.Reflection;
using System.Runtime.CompilerServices;

namespace PostSharp.Reflection
{
    /// <summary>
    /// Tells declarations that the compiler made (closures, state machines, backing fields, accessors it adds).
    /// </summary>
    public static class CompilerGeneratedExtensions
    {
        /// <summary>
        /// Whether the compiler marked <paramref name="member"/> with <see cref="CompilerGeneratedAttribute"/>.
        /// </summary>
        public static bool IsCompilerGenerated( this MemberInfo member )
        {
            return member.IsDefined( typeof(CompilerGeneratedAttribute), false );
        }
    }
}
