using System;

namespace PostSharp.Aspects.Dependencies
{
    /// <summary>
    /// Put on a declaration: the weaver does not report the effects of the given aspect types on it (all aspect types
    /// when none is given).
    /// </summary>
    [AttributeUsage( AttributeTargets.All, AllowMultiple = true, Inherited = false )]
    public sealed class WaiveAspectEffectAttribute : Attribute
    {
        public WaiveAspectEffectAttribute()
        {
        }

        public WaiveAspectEffectAttribute( params string[] aspectTypes )
        {
            this.AspectTypes = aspectTypes;
        }

        public string[] AspectTypes { get; }
    }
}
