using System;
using System.Text;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.TypeSignatures
{
    /// <summary>
    /// Base of the type signatures that are no declaration (intrinsics, arrays, pointers, generic instances, generic
    /// parameter references, custom modifiers, method pointers, pinned and boxed types). A signature that wraps
    /// another one exposes it as <see cref="ElementType"/>.
    /// </summary>
    public abstract class TypeSignature : ITypeSignatureInternal
    {
        /// <summary>
        /// Type of the <c>null</c> reference (pushed by <c>ldnull</c>): assignable to any reference type.
        /// </summary>
        public static readonly ITypeSignature Sentinel = new IntrinsicTypeSignature( IntrinsicType.Null, null );

        private readonly ITypeSignature elementType;

        internal TypeSignature()
        {
        }

        internal TypeSignature( ITypeSignature elementType )
        {
            this.elementType = elementType ?? throw new ArgumentNullException( nameof(elementType) );
        }

        /// <summary>
        /// Gets the type that the current signature wraps (array element, pointed type, modified type), or <c>null</c>.
        /// </summary>
        public ITypeSignature ElementType => this.elementType;

        internal ITypeSignatureInternal InternalElementType => (ITypeSignatureInternal) this.elementType;

        public virtual ModuleDeclaration Module => this.elementType?.Module;

        public IAssembly DeclaringAssembly => this.Module?.DeclaringAssembly;

        public abstract TypeSignatureElementKind TypeSignatureElementKind { get; }

        IModuleElement IModuleElement.Translate( ModuleDeclaration targetModule ) => this.TranslateType( targetModule );

        public abstract ITypeSignature TranslateType( ModuleDeclaration targetModule );

        public abstract ITypeSignature MapGenericArguments( GenericMap genericMap );

        /// <summary>
        /// Gets the signature of a runtime type that no declaration stands for: an intrinsic (unless
        /// <see cref="BindingOptions.DisallowIntrinsicSubstitution"/>), an array, a pointer, a generic instance or a generic
        /// parameter. Named types (and the parts of constructed ones) are looked up with
        /// <see cref="ModuleDeclaration.FindType(Type, BindingOptions)"/>. Returns <c>null</c> for a named type or when a
        /// part is not found.
        /// </summary>
        public static ITypeSignature ConstructType( ModuleDeclaration module, Type type, BindingOptions bindingOptions )
        {
            if ( type.IsGenericParameter )
            {
                return GenericParameterTypeSignature.GetInstance( module, type.GenericParameterPosition,
                                                                  type.DeclaringMethod != null ? GenericParameterKind.Method : GenericParameterKind.Type );
            }

            if ( type.HasElementType )
            {
                ITypeSignature elementType = module.FindType( type.GetElementType(), bindingOptions & ~BindingOptions.RequireGenericMask );
                if ( elementType == null )
                {
                    return null;
                }

                if ( type.IsByRef )
                {
                    return new PointerTypeSignature( elementType, true );
                }

                if ( type.IsPointer )
                {
                    return new PointerTypeSignature( elementType, false );
                }

                // T[] is a vector; T[*] and T[,] are arrays with dimensions.
                return type == type.GetElementType().MakeArrayType()
                    ? new ArrayTypeSignature( elementType )
                    : new ArrayTypeSignature( elementType, new ArrayDimension[type.GetArrayRank()] );
            }

            if ( type.IsGenericType && !type.IsGenericTypeDefinition )
            {
                if ( !( module.FindType( type.GetGenericTypeDefinition(), bindingOptions & ~BindingOptions.RequireGenericMask ) is INamedType definition ) )
                {
                    return null;
                }

                Type[] runtimeArguments = type.GetGenericArguments();
                ITypeSignature[] arguments = new ITypeSignature[runtimeArguments.Length];
                for ( int i = 0; i < arguments.Length; i++ )
                {
                    arguments[i] = module.FindType( runtimeArguments[i], bindingOptions & ~BindingOptions.RequireGenericMask );
                    if ( arguments[i] == null )
                    {
                        return null;
                    }
                }

                return new GenericTypeInstanceTypeSignature( definition, arguments );
            }

            if ( ( bindingOptions & BindingOptions.DisallowIntrinsicSubstitution ) == 0 &&
                 IntrinsicTypeSignature.TryConvertTypeNameToIntrinsicType( type.FullName, out IntrinsicType intrinsicType ) )
            {
                return IntrinsicTypeSignature.GetInstance( intrinsicType, module );
            }

            return null;
        }

        #region Visit, generic

        public virtual void Visit( string role, Visitor<ITypeSignature> visitor )
        {
            if ( this.elementType != null )
            {
                VisitChild( this, this.elementType, role, visitor );
            }
        }

        /// <summary>
        /// Reports a type that a signature holds, then the types that it holds in turn; a named type (definition or
        /// reference) holds no other.
        /// </summary>
        internal static void VisitChild( IVisitable<ITypeSignature> owner, ITypeSignature child, string role, Visitor<ITypeSignature> visitor )
        {
            visitor( owner, role, child );

            if ( !( child is INamedType ) )
            {
                child.Visit( role, visitor );
            }
        }

        public virtual bool ContainsGenericArguments() => this.elementType != null && this.elementType.ContainsGenericArguments();

        public virtual GenericMap GetGenericContext( GenericContextOptions options = GenericContextOptions.None ) => GenericMap.Empty;

        public virtual bool IsGenericDefinition => false;

        public virtual bool IsGenericInstance => false;

        #endregion

        #region Naked type

        ITypeSignature ITypeSignature.GetNakedType( TypeNakingOptions options ) => this.GetNakedType( options );

        /// <summary>
        /// Strips the modifiers that <paramref name="options"/> name; a signature that is no modifier returns itself.
        /// </summary>
        internal virtual ITypeSignature GetNakedType( TypeNakingOptions options = TypeNakingOptions.Default ) => this;

        #endregion

        #region System types, definition, value type

        public Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments )
            => this.GetSystemType( genericTypeArguments, genericMethodArguments, BindingOptions.Default );

        public abstract Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions );

        public virtual TypeDefDeclaration GetTypeDefinition( BindingOptions bindingOptions = BindingOptions.Default )
            => this.elementType?.GetTypeDefinition( bindingOptions );

        public virtual int? GetValueSize() => null;

        public virtual bool IsSealed => true;

        public abstract bool? IsValueTypeSafe();

        void ITypeSignatureInternal.SetIsValueType( bool isValueType )
        {
            this.SetIsValueType( isValueType );
        }

        internal virtual void SetIsValueType( bool isValueType )
        {
        }

        #endregion

        #region Equality

        public abstract int GetCanonicalHashCode();

        bool ITypeSignatureInternal.Equals( ITypeSignature reference, BindingOptions options ) => this.Equals( reference, options );

        /// <summary>
        /// Determines whether <paramref name="reference"/> stands for the same type, under the equality
        /// <paramref name="options"/>.
        /// </summary>
        internal abstract bool Equals( ITypeSignature reference, BindingOptions options );

        public bool Equals( ITypeSignature other ) => this.Equals( other, BindingOptions.Default );

        public bool MatchesReference( ITypeSignature reference ) => this.Equals( reference, BindingOptions.Default );

        public sealed override bool Equals( object obj ) => obj is ITypeSignature other && this.Equals( other, BindingOptions.Default );

        public sealed override int GetHashCode() => this.GetCanonicalHashCode();

        /// <summary>
        /// Compares two signatures the way the signature classes compare their parts: a declaration (type definition,
        /// reference or specification) on either side compares through its own equality.
        /// </summary>
        internal static bool TypeEquals( ITypeSignature left, ITypeSignature right, BindingOptions options )
        {
            if ( ReferenceEquals( left, right ) )
            {
                return true;
            }

            if ( left == null || right == null )
            {
                return false;
            }

            // A type specification stands for its signature.
            if ( left is TypeSpecDeclaration leftSpec )
            {
                left = leftSpec.Signature;
            }

            if ( right is TypeSpecDeclaration rightSpec )
            {
                right = rightSpec.Signature;
            }

            if ( left == null || right == null )
            {
                return ReferenceEquals( left, right );
            }

            if ( left is TypeSignature leftSignature )
            {
                return leftSignature.Equals( right, options );
            }

            if ( right is TypeSignature rightSignature )
            {
                return rightSignature.Equals( left, options );
            }

            return left is ITypeSignatureInternal internalLeft ? internalLeft.Equals( right, options ) : left.Equals( right );
        }

        internal static int CombineHashCodes( int a, int b )
        {
            unchecked
            {
                return ( ( a << 5 ) + a ) ^ b;
            }
        }

        #endregion

        #region Assignment distance

        int ITypeSignatureInternal.GetAssignmentDistance( ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options,
                                                          GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap )
        {
            if ( TryConstrainGenericParameter( this, baseType, genericConstraintCollector ) )
            {
                derivedGenericMap = genericMap;
                return 0;
            }

            return this.GetAssignmentDistance( baseType, genericMap, options, genericConstraintCollector, out derivedGenericMap );
        }

        /// <summary>
        /// Whether <paramref name="baseType"/> is a generic parameter that the collector (given while the generic
        /// arguments of a method are inferred, as an advice's from the types its parameters are bound to) now binds to
        /// <paramref name="type"/>.
        /// </summary>
        internal static bool TryConstrainGenericParameter( ITypeSignature type, ITypeSignature baseType, GenericConstraintCollector genericConstraintCollector )
            => genericConstraintCollector != null && !( type.GetNakedType( TypeNakingOptions.Default ) is IGenericParameter ) &&
               genericConstraintCollector.TryAddConstraint( baseType, type );

        /// <summary>
        /// Default rule: a signature is assignable only to an equal signature (distance 0); any other gives -1.
        /// </summary>
        internal virtual int GetAssignmentDistance( ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options,
                                                    GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap )
        {
            derivedGenericMap = genericMap;

            return TypeEquals( this.MapGenericArguments( genericMap ), baseType.MapGenericArguments( genericMap ), BindingOptions.Default ) ? 0 : -1;
        }

        /// <summary>
        /// Distance from a type definition (bound by <paramref name="context"/>) to <paramref name="baseType"/> through its
        /// base type and its interfaces: one more than the shortest distance from one of them, or -1.
        /// </summary>
        internal static int GetInheritanceDistance( TypeDefDeclaration typeDefinition, GenericMap context, ITypeSignature baseType, GenericMap genericMap,
                                                    IsAssignableToOptions options, GenericConstraintCollector genericConstraintCollector,
                                                    out GenericMap derivedGenericMap )
        {
            derivedGenericMap = genericMap;
            int best = -1;

            void Consider( ITypeSignature parent )
            {
                if ( parent == null )
                {
                    return;
                }

                ITypeSignatureInternal naked = (ITypeSignatureInternal) parent.MapGenericArguments( context )
                                                                           .GetNakedType( TypeNakingOptions.Default | TypeNakingOptions.ForAssignmentDistance );
                int distance = naked.GetAssignmentDistance( baseType, genericMap, options, genericConstraintCollector, out _ );
                if ( distance >= 0 && ( best < 0 || distance + 1 < best ) )
                {
                    best = distance + 1;
                }
            }

            Consider( typeDefinition.BaseType );

            foreach ( InterfaceImplementationDeclaration implementation in typeDefinition.InterfaceImplementations )
            {
                Consider( implementation.ImplementedInterface );
            }

            return best;
        }

        #endregion

        #region Names

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options )
            => this.WriteReflectionName( stringBuilder, options, NameMapper.Default );

        public abstract void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper );

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            this.WriteReflectionName( stringBuilder, ReflectionNameOptions.None );
            return stringBuilder.ToString();
        }

        #endregion

        #region Writing

        void ITypeSignatureInternal.Write( BufferWriter bufferWriter, ModuleWriter moduleWriter ) => this.Write( bufferWriter, moduleWriter );

        /// <summary>
        /// Writes the binary form of the signature (ECMA-335 II.23.2.12).
        /// </summary>
        internal abstract void Write( BufferWriter bufferWriter, ModuleWriter moduleWriter );

        void ITypeSignatureInternal.WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
            => this.WriteILReference( writer, genericMap, options );

        /// <summary>
        /// Writes the signature in IL assembler notation.
        /// </summary>
        internal abstract void WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options );

        /// <summary>
        /// Writes a type that may be a declaration (whose binary form the module writer knows) or a signature.
        /// </summary>
        internal static void WriteType( ITypeSignature type, BufferWriter bufferWriter, ModuleWriter moduleWriter )
        {
            ((ITypeSignatureInternal) type).Write( bufferWriter, moduleWriter );
        }

        #endregion
    }
}
