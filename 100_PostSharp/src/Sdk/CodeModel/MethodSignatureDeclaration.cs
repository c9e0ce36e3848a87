/*
 * Wraps a MethodSignature as a standalone signature declaration, so it can sit where a module
 * element is expected while still acting as an IMethodSignature. Every interface member and the IL
 * reference writing forward to the wrapped signature, so this wrapper holds no signature data of
 * its own.
 */
using PostSharp.Sdk.Binary;
using System;

namespace PostSharp.Sdk.CodeModel
{
    public sealed class MethodSignatureDeclaration : StandaloneSignatureDeclaration, IMethodSignature, IModuleElement, IEquatable<IMethodSignature>
    {
        private readonly MethodSignature methodSignature;

        public MethodSignatureDeclaration( MethodSignature methodSignature )
            : base( StandaloneSignatureKind.MethodSignature )
        {
            this.methodSignature = methodSignature;
        }

        /// <summary>
        /// Equality is decided by the wrapped signature compared against other, not by this
        /// wrapper's identity.
        /// </summary>
        public bool Equals( IMethodSignature other ) => this.methodSignature.Equals( other );

        CallingConvention IMethodSignature.CallingConvention
        {
            get
            {
                return this.methodSignature.CallingConvention;
            }
        }

        int IMethodSignature.ParameterCount
        {
            get
            {
                // ParameterCount and GetParameterType read the same ParameterTypes list, so valid
                // indices run from 0 to ParameterCount minus 1.
                return this.methodSignature.ParameterTypes.Count;
            }
        }

        ITypeSignature IMethodSignature.GetParameterType( int index )
        {
            return this.methodSignature.ParameterTypes[index];
        }

        ITypeSignature IMethodSignature.ReturnType
        {
            get
            {
                return this.methodSignature.ReturnType;
            }
        }

        bool IMethodSignature.ReferencesAnyGenericArgument()
        {
            return this.methodSignature.ReferencesAnyGenericArgument();
        }

        IMethodSignature IMethodSignature.MapGenericArguments( GenericMap genericMap )
        {
            return this.methodSignature.MapGenericArguments( genericMap );
        }

        IMethodSignature IMethodSignature.TranslateMethodSignature( ModuleDeclaration targetModule )
        {
            // Returns the wrapped signature translated into targetModule, not a new declaration
            // wrapper.
            return this.methodSignature.Translate( targetModule );
        }

        int IMethodSignature.GenericParameterCount
        {
            get
            {
                return this.methodSignature.GenericParameterCount;
            }
        }

        internal override void WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
        {
            // Options are not passed on; only the writer and generic map reach the wrapped
            // signature.
            this.methodSignature.WriteILReference( writer, genericMap );
        }
    }
}
