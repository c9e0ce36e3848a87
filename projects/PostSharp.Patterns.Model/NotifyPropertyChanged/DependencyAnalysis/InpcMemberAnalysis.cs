using System;
using System.Linq;
using System.Reflection;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis
{
    /// <summary>
    /// The member checks of the change-notification analysis that <c>[Pure]</c> and <c>[Idempotent]</c> run at build
    /// time on the methods they mark (the rest of the analysis is in no part).
    /// </summary>
    internal static class InpcMemberAnalysis
    {
        /// <summary>
        /// Whether each parameter of a method is immutable (<see cref="TypeHelper.IsImmutable"/>) or of type object.
        /// </summary>
        public static bool HasOnlyImmutableOrObjectParameters( MethodBase method )
            => method.GetParameters().All( p => p.ParameterType == typeof(object) || p.ParameterType.IsImmutable() );

        /// <summary>
        /// Whether each parameter of a method is intrinsic (<see cref="TypeHelper.IsIntrinsic"/>) or of type object.
        /// </summary>
        public static bool HasOnlyIntrinsicOrObjectParameters( MethodBase method )
            => method.GetParameters().All( p => p.ParameterType == typeof(object) || p.ParameterType.IsIntrinsic() );
    }
}
