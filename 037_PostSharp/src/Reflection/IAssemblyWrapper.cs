/*
 * Combines IAssemblyName, IReflectionWrapper and ICustomAttributeProvider with access to the
 * wrapped System.Reflection.Assembly and its types.
 */
using System;
using System.Reflection;

namespace PostSharp.Reflection
{
    public interface IAssemblyWrapper : IAssemblyName, IReflectionWrapper, ICustomAttributeProvider
    {
        System.Reflection.Assembly UnderlyingSystemAssembly { get; }
        Type[] GetTypes();
    }
}
