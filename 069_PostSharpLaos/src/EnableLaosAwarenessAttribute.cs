using System;
using PostSharp.Extensibility;

namespace PostSharp.Laos
{
    
    /// <summary>
    /// When set to a given assembly or type, notifies the LAOS compiler that an external aspect should
    /// behave in a certain way with regard to that assembly or type.
    /// </summary>
    /// <remarks>
    /// Setting this custom attribute at the type level is useful mainly to unit testing, so that
    /// you can pretend that your type and all members comes from another assembly and run a test
    /// against a regular aspect declared as a custom attribute.
    /// </remarks>
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class, AllowMultiple = true )]
    [Obsolete( "Replaced by PostSharp.Extensibility.RequirePostSharp.", true )]
    public sealed class EnableLaosAwarenessAttribute : Attribute
    {

    }
}
