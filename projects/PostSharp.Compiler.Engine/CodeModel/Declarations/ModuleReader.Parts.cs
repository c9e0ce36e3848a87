using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel
{
    // What the module reader takes from the signature and method-body readers.
    public sealed partial class ModuleReader
    {
        /// <summary>
        /// The parts of a decoded method signature.
        /// </summary>
        internal readonly struct MethodSignatureParts
        {
            public MethodSignatureParts( CallingConvention callingConvention, ITypeSignature returnType, IList<ITypeSignature> parameterTypes,
                                         int genericParameterCount )
            {
                this.CallingConvention = callingConvention;
                this.ReturnType = returnType;
                this.ParameterTypes = parameterTypes;
                this.GenericParameterCount = genericParameterCount;
            }

            public CallingConvention CallingConvention { get; }

            public ITypeSignature ReturnType { get; }

            public IList<ITypeSignature> ParameterTypes { get; }

            public int GenericParameterCount { get; }
        }

        /// <summary>
        /// Reads the body of a method (called when the body is first asked for).
        /// </summary>
        internal MethodBodyDeclaration ReadMethodBody( MethodDefDeclaration method )
            => Binary.MethodBodyReader.ReadMethodBody( method, this.GetMethodBodyBytes( method, out int offset ), offset, this );
    }
}
