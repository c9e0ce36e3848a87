/*
 * Holds an immutable method signature that is not tied to any declaration. Every constructor
 * copies the parameter lists into read-only arrays, so later changes to the caller's lists are not
 * seen; null or empty lists become one shared empty collection. Map rebuilds a signature by
 * running a type function over the return, parameter and variable parameter types.
 * MapGenericArguments and Translate both use Map after a shortcut that returns this instance.
 * Equality compares the masked calling convention, the counts, the return type and the parameter
 * types, plus the vararg types when both sides are MethodSignature. The class also writes
 * reflection names and IL assembler notation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A method signature that belongs to no declaration: calling convention, return type, parameter types, number
    /// of generic parameters and, for <c>vararg</c> call sites, the types of the variable parameters.
    /// </summary>
    public sealed class MethodSignature : IMethodSignature, IWriteReflectionName
    {
        /// <summary>
        /// This shared empty list is returned for null or empty input, so ParameterTypes and
        /// VariableParameterTypes are never null.
        /// </summary>
        private static readonly ReadOnlyCollection<ITypeSignature> noTypes = new ReadOnlyCollection<ITypeSignature>( new ITypeSignature[0] );

        public MethodSignature( ModuleDeclaration module, CallingConvention callingConvention, ITypeSignature returnType,
                                IList<ITypeSignature> parameterTypes, int genericParameterCount )
            : this( module, callingConvention, returnType, parameterTypes, genericParameterCount, null )
        {
        }

        public MethodSignature( ModuleDeclaration module, CallingConvention callingConvention, ITypeSignature returnType,
                                IList<ITypeSignature> parameterTypes, int genericParameterCount, IList<ITypeSignature> variableParameterTypes )
        {
            // The module is not checked and may be null; DeclaringAssembly is then null as well.
            this.Module = module;
            this.CallingConvention = callingConvention;
            // The return type is mandatory, but either parameter list may be null and then becomes
            // empty.
            this.ReturnType = returnType ?? throw new ArgumentNullException( nameof(returnType) );
            this.ParameterTypes = Freeze( parameterTypes );
            this.GenericParameterCount = genericParameterCount;
            this.VariableParameterTypes = Freeze( variableParameterTypes );
        }

        /// <summary>
        /// Copies the signature of <paramref name="methodSignature"/> (a method, a reference or a signature).
        /// </summary>
        public MethodSignature( IMethodSignature methodSignature ) : this( methodSignature, 0, 0 )
        {
        }

        /// <summary>
        /// Copies the signature of <paramref name="methodSignature"/> without its first <paramref name="ignoredFirstParameters"/>
        /// and last <paramref name="ignoredLastParameters"/> parameters.
        /// </summary>
        public MethodSignature( IMethodSignature methodSignature, int ignoredFirstParameters, int ignoredLastParameters )
        {
            if ( methodSignature == null )
            {
                throw new ArgumentNullException( nameof(methodSignature) );
            }

            // Example: with 5 parameters, ignoring the first 1 and the last 2 gives count 2, and
            // the loop copies the types at indexes 1 and 2.
            int count = methodSignature.ParameterCount - ignoredFirstParameters - ignoredLastParameters;
            // Ignoring more parameters than exist throws; for example, 1 parameter with 1 first
            // and 1 last ignored gives a count of -1.
            if ( count < 0 )
            {
                throw new ArgumentOutOfRangeException( nameof(ignoredFirstParameters), "The signature has fewer parameters than the ones to ignore." );
            }

            ITypeSignature[] parameterTypes = new ITypeSignature[count];
            for ( int i = 0; i < count; i++ )
            {
                parameterTypes[i] = methodSignature.GetParameterType( i + ignoredFirstParameters );
            }

            this.Module = methodSignature.Module;
            this.CallingConvention = methodSignature.CallingConvention;
            this.ReturnType = methodSignature.ReturnType;
            this.ParameterTypes = Freeze( parameterTypes );
            this.GenericParameterCount = methodSignature.GenericParameterCount;
            // Vararg types are carried over only from another MethodSignature, and they are kept
            // whole whatever the trimming; other IMethodSignature sources yield none.
            this.VariableParameterTypes = methodSignature is MethodSignature other ? other.VariableParameterTypes : noTypes;
        }

        private static IList<ITypeSignature> Freeze( IList<ITypeSignature> types )
        {
            if ( types == null || types.Count == 0 )
            {
                return noTypes;
            }

            // Copying into a private array means the read-only wrapper cannot see later edits to
            // the caller's list.
            ITypeSignature[] array = new ITypeSignature[types.Count];
            types.CopyTo( array, 0 );
            return new ReadOnlyCollection<ITypeSignature>( array );
        }

        public ModuleDeclaration Module { get; }

        public IAssembly DeclaringAssembly => this.Module?.DeclaringAssembly;

        public CallingConvention CallingConvention { get; }

        public ITypeSignature ReturnType { get; }

        public IList<ITypeSignature> ParameterTypes { get; }

        /// <summary>
        /// Gets the types of the parameters that follow the sentinel of a <c>vararg</c> call site.
        /// </summary>
        public IList<ITypeSignature> VariableParameterTypes { get; }

        public int ParameterCount => this.ParameterTypes.Count;

        public ITypeSignature GetParameterType( int index ) => this.ParameterTypes[index];

        public int GenericParameterCount { get; }

        /// <summary>
        /// The return type, fixed parameters and vararg types are checked in that order, stopping
        /// at the first type that contains a generic argument.
        /// </summary>
        public bool ReferencesAnyGenericArgument()
        {
            if ( this.ReturnType.ContainsGenericArguments() )
            {
                return true;
            }

            foreach ( ITypeSignature type in this.ParameterTypes )
            {
                if ( type.ContainsGenericArguments() )
                {
                    return true;
                }
            }

            foreach ( ITypeSignature type in this.VariableParameterTypes )
            {
                if ( type.ContainsGenericArguments() )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every type slot is mapped, including the vararg types, and the result always has the
        /// given module. A new instance is returned even when map gives back the same types, so
        /// callers rely on their own shortcuts to keep identity.
        /// </summary>
        private MethodSignature Map( Func<ITypeSignature, ITypeSignature> map, ModuleDeclaration module )
        {
            ITypeSignature[] parameterTypes = new ITypeSignature[this.ParameterTypes.Count];
            for ( int i = 0; i < parameterTypes.Length; i++ )
            {
                parameterTypes[i] = map( this.ParameterTypes[i] );
            }

            ITypeSignature[] variableParameterTypes = new ITypeSignature[this.VariableParameterTypes.Count];
            for ( int i = 0; i < variableParameterTypes.Length; i++ )
            {
                variableParameterTypes[i] = map( this.VariableParameterTypes[i] );
            }

            return new MethodSignature( module, this.CallingConvention, map( this.ReturnType ), parameterTypes, this.GenericParameterCount,
                                        variableParameterTypes );
        }

        public IMethodSignature MapGenericArguments( GenericMap genericMap )
        {
            // Returning this when nothing is generic lets MethodPointerTypeSignature detect
            // "unchanged" by reference and reuse itself.
            if ( !this.ReferencesAnyGenericArgument() )
            {
                return this;
            }

            return this.Map( t => t.MapGenericArguments( genericMap ), this.Module );
        }

        public MethodSignature Translate( ModuleDeclaration targetModule )
        {
            // The same module is a no-op; otherwise every type is translated and the new signature
            // belongs to targetModule.
            if ( targetModule == this.Module )
            {
                return this;
            }

            return this.Map( t => t.TranslateType( targetModule ), targetModule );
        }

        /// <summary>
        /// The interface form returns the same result as the typed Translate.
        /// </summary>
        IModuleElement IModuleElement.Translate( ModuleDeclaration targetModule ) => this.Translate( targetModule );

        public IMethodSignature TranslateMethodSignature( ModuleDeclaration targetModule ) => this.Translate( targetModule );

        #region Equality

        public bool Equals( IMethodSignature other ) => Equals( this, other, BindingOptions.Default );

        /// <summary>
        /// Compares two method signatures: calling convention (when <see cref="BindingOptions.RespectCallingConvention"/>
        /// is set, else only the instance flag), generic parameter count, return type (unless
        /// <see cref="BindingOptions.IgnoreReturnType"/>) and parameter types.
        /// </summary>
        internal static bool Equals( IMethodSignature left, IMethodSignature right, BindingOptions options )
        {
            // This also covers both sides being null, which counts as equal.
            if ( ReferenceEquals( left, right ) )
            {
                return true;
            }

            if ( left == null || right == null )
            {
                return false;
            }

            // With RespectCallingConvention, every bit except Generic is compared; without it,
            // only HasThis is. For example, a static cdecl signature and a static default
            // signature are equal under Default options but differ when conventions are respected.
            CallingConvention mask = ( options & BindingOptions.RespectCallingConvention ) != 0
                ? ~CallingConvention.Generic
                : CallingConvention.HasThis;

            // Comparing the cheap counts first skips the type comparisons on obvious mismatches
            // and guarantees equal lengths for the loop below.
            if ( ( left.CallingConvention & mask ) != ( right.CallingConvention & mask ) ||
                 left.GenericParameterCount != right.GenericParameterCount ||
                 left.ParameterCount != right.ParameterCount )
            {
                return false;
            }

            if ( ( options & BindingOptions.IgnoreReturnType ) == 0 && !TypeSignature.TypeEquals( left.ReturnType, right.ReturnType, options ) )
            {
                return false;
            }

            for ( int i = 0; i < left.ParameterCount; i++ )
            {
                if ( !TypeSignature.TypeEquals( left.GetParameterType( i ), right.GetParameterType( i ), options ) )
                {
                    return false;
                }
            }

            // Vararg types are compared only when both sides are MethodSignature; with any other
            // implementation they are not considered.
            if ( left is MethodSignature leftSignature && right is MethodSignature rightSignature )
            {
                if ( leftSignature.VariableParameterTypes.Count != rightSignature.VariableParameterTypes.Count )
                {
                    return false;
                }

                for ( int i = 0; i < leftSignature.VariableParameterTypes.Count; i++ )
                {
                    if ( !TypeSignature.TypeEquals( leftSignature.VariableParameterTypes[i], rightSignature.VariableParameterTypes[i], options ) )
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public override bool Equals( object obj ) => obj is IMethodSignature other && this.Equals( other );

        /// <summary>
        /// The hash covers the generic parameter count, the return type and the fixed parameter
        /// types only. Signatures that differ only in calling convention or vararg types therefore
        /// share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = TypeSignature.CombineHashCodes( this.GenericParameterCount, this.ReturnType.GetCanonicalHashCode() );
            foreach ( ITypeSignature type in this.ParameterTypes )
            {
                hashCode = TypeSignature.CombineHashCodes( hashCode, type.GetCanonicalHashCode() );
            }

            return hashCode;
        }

        #endregion

        #region Names

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options )
            => this.WriteReflectionName( stringBuilder, options, NameMapper.Default );

        /// <summary>
        /// Writes <c>ReturnType (ParameterType, …)</c>.
        /// </summary>
        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
        {
            // The context bits of the caller's options are replaced with MethodParameterContext
            // for the return type and every parameter type.
            ReflectionNameOptions parameterOptions = ( options & ~ReflectionNameOptions.ContextMask ) | ReflectionNameOptions.MethodParameterContext;

            this.ReturnType.WriteReflectionName( stringBuilder, parameterOptions, mapper );
            stringBuilder.Append( " (" );
            for ( int i = 0; i < this.ParameterTypes.Count; i++ )
            {
                if ( i > 0 )
                {
                    stringBuilder.Append( ", " );
                }

                this.ParameterTypes[i].WriteReflectionName( stringBuilder, parameterOptions, mapper );
            }

            // For a vararg convention the output is "R (A, ..., V)", or "R (..., V)" when there
            // are no fixed parameters.
            if ( ( this.CallingConvention & CallingConvention.CallingConventionMask ) == CallingConvention.VarArg )
            {
                stringBuilder.Append( this.ParameterTypes.Count > 0 ? ", ..." : "..." );
                foreach ( ITypeSignature type in this.VariableParameterTypes )
                {
                    stringBuilder.Append( ", " );
                    type.WriteReflectionName( stringBuilder, parameterOptions, mapper );
                }
            }

            stringBuilder.Append( ')' );
        }

        /// <summary>
        /// No options are passed here, and the default name mapper is used.
        /// </summary>
        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            this.WriteReflectionName( stringBuilder, ReflectionNameOptions.None );
            return stringBuilder.ToString();
        }

        #endregion

        /// <summary>
        /// Writes the signature in IL assembler notation (<c>instance void *(int32)</c>, as in a method pointer).
        /// </summary>
        internal void WriteILReference( ILWriter writer, GenericMap genericMap )
        {
            // The instance and explicit keywords come first, then at most one convention keyword;
            // a convention other than the five listed writes no keyword.
            if ( ( this.CallingConvention & CallingConvention.HasThis ) != 0 )
            {
                writer.WriteKeyword( "instance" );
            }

            if ( ( this.CallingConvention & CallingConvention.ExplicitThis ) != 0 )
            {
                writer.WriteKeyword( "explicit" );
            }

            switch ( this.CallingConvention & CallingConvention.CallingConventionMask )
            {
                case CallingConvention.VarArg:
                    writer.WriteKeyword( "vararg" );
                    break;

                case CallingConvention.UnmanagedCdecl:
                    writer.WriteKeyword( "unmanaged cdecl" );
                    break;

                case CallingConvention.UnmanagedStdCall:
                    writer.WriteKeyword( "unmanaged stdcall" );
                    break;

                case CallingConvention.UnmanagedThisCall:
                    writer.WriteKeyword( "unmanaged thiscall" );
                    break;

                case CallingConvention.UnmanagedFastCall:
                    writer.WriteKeyword( "unmanaged fastcall" );
                    break;
            }

            ((ITypeSignatureInternal) this.ReturnType).WriteILReference( writer, genericMap, WriteTypeReferenceOptions.WriteTypeKind );
            // The star sits between the return type and the parenthesized parameters, as in "void
            // *(int32)".
            writer.WriteSymbol( '*' );
            writer.WriteSymbol( '(' );
            for ( int i = 0; i < this.ParameterTypes.Count; i++ )
            {
                if ( i > 0 )
                {
                    writer.WriteSymbol( ',' );
                }

                ((ITypeSignatureInternal) this.ParameterTypes[i]).WriteILReference( writer, genericMap, WriteTypeReferenceOptions.WriteTypeKind );
            }

            // The IL form keys the "..." sentinel on the presence of vararg types rather than on
            // the calling convention, so a vararg signature with no extra types prints no sentinel
            // here, unlike its reflection name.
            if ( this.VariableParameterTypes.Count > 0 )
            {
                writer.WriteSymbol( ',' );
                writer.WriteRaw( "..." );
                foreach ( ITypeSignature type in this.VariableParameterTypes )
                {
                    writer.WriteSymbol( ',' );
                    ((ITypeSignatureInternal) type).WriteILReference( writer, genericMap, WriteTypeReferenceOptions.WriteTypeKind );
                }
            }

            writer.WriteSymbol( ')' );
        }
    }
}
