/*
 * Attributes that mark interfaces with target names and methods with generic argument types; the
 * proxy never reads them.
 */
using System;

namespace PostSharp.VisualStudio.Services.TypeForwarding
{
    /// <summary>
    /// AllowMultiple permits several target names on one interface.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface, AllowMultiple = true)]
    internal class TypeMappingAttribute : Attribute
    {
        public TypeMappingAttribute(string target)
        {
            Target = target;
        }

        public string Target { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal class MemberMappingAttribute : Attribute
    {
        public Type[] GenericArguments { get; set; }
    }
}
