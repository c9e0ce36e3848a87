using System;
using System.Reflection;
using PostSharp.Sdk.CodeModel.TypeSignatures;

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

        /// <summary>
        /// Gets the signature of the intrinsic that a reflection type (<c>typeof(void)</c>, <c>typeof(int)</c> …) stands for.
        /// </summary>
        public IntrinsicTypeSignature GetIntrinsic( Type type )
        {
            if ( !IntrinsicTypeSignature.TryConvertTypeNameToIntrinsicType( type.FullName, out IntrinsicType intrinsicType ) )
                throw new ArgumentException( "The type " + type.FullName + " is not an intrinsic.", nameof(type) );

            return this.GetIntrinsic( intrinsicType );
        }

        /// <summary>
        /// Gets the type of an assembly-qualified type name (<c>System.Object, mscorlib</c>) in the module.
        /// </summary>
        public ITypeSignature GetType( string typeName ) => this.module.FindType( typeName, BindingOptions.Default );
    }
}
