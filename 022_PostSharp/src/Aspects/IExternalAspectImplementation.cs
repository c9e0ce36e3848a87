using System;
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Interface to be implemented by a type of the parameter of the <see cref="InlineImplementationAttribute"/>.
    /// Using this to inject an interface requires aspects to be woven as part of the build process and is not 
    /// fully supported in Silverlight and WinRT applications.
    /// </summary>
    [Obsolete( "Build-time semantics are now supported for Silverlight, Windows Phone, and WinRT." )]
    public interface IExternalAspectImplementation
    {
        /// <summary>
        /// Method providing <see cref="AspectInstance"/>s which define the implementation of the interface represented by a
        /// type object providing this interface.
        /// </summary>
        /// <param name="target">Object that is the target of the call.</param>
        /// <param name="aspectConstruction">Obsolete - not used.</param>
        /// <returns>Enumeration of aspect instances that are application level instances of
        /// aspect templates. Note that aspect templates cannot have aspect dependencies to other templates.</returns>
        IEnumerable<AspectInstance> ProvideImplementationAspects( object target, ObjectConstruction aspectConstruction );
    }
}
