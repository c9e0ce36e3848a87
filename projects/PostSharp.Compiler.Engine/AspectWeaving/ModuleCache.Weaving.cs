using System;
using System.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    public sealed partial class ModuleCache
    {
        /// <summary>
        /// <c>MethodBase.GetMethodFromHandle(RuntimeMethodHandle, RuntimeTypeHandle)</c>, with which woven code loads a
        /// method of a generic type (to be used through <see cref="GetItem{T}"/>).
        /// </summary>
        public IMethod MethodBaseGetMethodFromHandle2()
            => this.module.FindMethod( typeof(MethodBase).GetMethod( nameof(MethodBase.GetMethodFromHandle), new[] { typeof(RuntimeMethodHandle), typeof(RuntimeTypeHandle) } ),
                                       BindingOptions.Default );
    }
}
