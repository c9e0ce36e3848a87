using System;

namespace PostSharp.Aspects.Advices
{
    /// <summary>
    /// Pointcut that selects the methods of the target type that have a given name (and, with
    /// <see cref="MatchParameterCount"/>, as many parameters as the advice's <see cref="ArgumentAttribute"/>s reach).
    /// </summary>
    public sealed class MatchPointcut : Pointcut
    {
        public MatchPointcut( string methodName )
        {
            this.MethodName = methodName;
        }

        public string MethodName { get; }

        public bool MatchParameterCount { get; set; }
    }

    /// <summary>
    /// Pointcut that selects the methods and properties of the target that have a given name and parameter types.
    /// </summary>
    public sealed class SignaturePointcut : Pointcut
    {
        public SignaturePointcut( string memberName, params Type[] parameterTypes )
        {
            this.MemberName = memberName;
            this.ParameterTypes = parameterTypes;
        }

        public string MemberName { get; }

        public Type[] ParameterTypes { get; }
    }
}
