/*
 * Models a constructed generic type as a definition plus a fixed, non-empty array of argument
 * signatures, copied at construction and exposed read-only. Most operations recurse over the
 * parts: translation, mapping, runtime-type building, equality, hashing and the writers each
 * handle the definition first and then every argument in order. TranslateType and
 * MapGenericArguments build new instances rather than changing this one, and MapGenericArguments
 * returns this same object when no argument changes. GetAssignmentDistance first checks for an
 * instance of the same definition whose arguments match exactly. Unless equality is required, it
 * then walks the definition's inheritance using the context from GetGenericContext.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;

namespace PostSharp.Sdk.CodeModel.TypeSignatures
{
    /// <summary>
    /// A generic type with its arguments (<c>List&lt;int&gt;</c>).
    /// </summary>
    public sealed class GenericTypeInstanceTypeSignature : TypeSignature, IGenericInstance
    {
        /// <summary>
        /// After construction this array is never null or empty and holds no null entries, and
        /// every loop in the class relies on that.
        /// </summary>
        private readonly ITypeSignature[] genericArguments;

        public GenericTypeInstanceTypeSignature( INamedType genericDefinition, IList<ITypeSignature> genericArguments )
        {
            this.GenericDefinition = genericDefinition ?? throw new ArgumentNullException( nameof(genericDefinition) );

            // A null or empty list is rejected, so no instance can exist without at least one
            // argument.
            if ( genericArguments == null || genericArguments.Count == 0 )
            {
                throw new ArgumentException( "A generic instance has at least one argument.", nameof(genericArguments) );
            }

            this.genericArguments = new ITypeSignature[genericArguments.Count];
            for ( int i = 0; i < this.genericArguments.Length; i++ )
            {
                // Each argument is checked while it is copied, so a null entry throws before the
                // instance exists. Because of the copy, later changes to the caller's list do not
                // reach this instance.
                this.genericArguments[i] = genericArguments[i] ?? throw new ArgumentNullException( nameof(genericArguments) );
            }

            // A read-only view over the private array, so callers of GenericArguments cannot
            // replace arguments.
            this.GenericArguments = new ReadOnlyCollection<ITypeSignature>( this.genericArguments );
        }

        /// <summary>
        /// Gets the generic type (a definition or a reference to it).
        /// </summary>
        public INamedType GenericDefinition { get; }

        public IList<ITypeSignature> GenericArguments { get; }

        /// <summary>
        /// There is no range check beyond the array's own, so an ordinal outside 0 to count-1
        /// throws IndexOutOfRangeException.
        /// </summary>
        public ITypeSignature GetGenericArgument( int ordinal ) => this.genericArguments[ordinal];

        public int GenericArgumentCount => this.genericArguments.Length;

        public IList<ITypeSignature> GetGenericArguments() => this.GenericArguments;

        /// <summary>
        /// The module is the definition's, whatever modules the arguments come from.
        /// </summary>
        public override ModuleDeclaration Module => this.GenericDefinition.Module;

        public override TypeSignatureElementKind TypeSignatureElementKind => TypeSignatureElementKind.GenericInstance;

        public override bool IsGenericInstance => true;

        /// <summary>
        /// Returns true as soon as one argument contains a generic parameter at any depth; for
        /// example, List&lt;int&gt; gives false and List&lt;!0&gt; gives true.
        /// </summary>
        public override bool ContainsGenericArguments()
        {
            foreach ( ITypeSignature argument in this.genericArguments )
            {
                if ( argument.ContainsGenericArguments() )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the map that binds the type parameters of the definition to the arguments.
        /// </summary>
        public override GenericMap GetGenericContext( GenericContextOptions options = GenericContextOptions.None )
            => new GenericMap( this.Module, this.genericArguments, null );

        public override void Visit( string role, Visitor<ITypeSignature> visitor )
        {
            // The definition is visited before the arguments, and the arguments are visited in
            // order.
            VisitChild( this, this.GenericDefinition, role, visitor );

            foreach ( ITypeSignature argument in this.genericArguments )
            {
                VisitChild( this, argument, role, visitor );
            }
        }

        public override ITypeSignature TranslateType( ModuleDeclaration targetModule )
        {
            if ( targetModule == this.Module )
            {
                return this;
            }

            ITypeSignature[] arguments = new ITypeSignature[this.genericArguments.Length];
            for ( int i = 0; i < arguments.Length; i++ )
            {
                arguments[i] = this.genericArguments[i].TranslateType( targetModule );
            }

            // Arguments are translated first, then the definition. The cast requires that
            // translating a named type yields a named type.
            return new GenericTypeInstanceTypeSignature( (INamedType) this.GenericDefinition.TranslateType( targetModule ), arguments );
        }

        public override ITypeSignature MapGenericArguments( GenericMap genericMap )
        {
            ITypeSignature[] arguments = null;
            for ( int i = 0; i < this.genericArguments.Length; i++ )
            {
                ITypeSignature mapped = this.genericArguments[i].MapGenericArguments( genericMap );
                // The array is cloned only at the first argument that changes, and the clone
                // carries the earlier, unchanged arguments with it. For Dictionary<int,!0> under a
                // map that binds !0 to string, index 0 copies nothing, index 1 triggers the clone
                // and is replaced, and the result is Dictionary<int,string>.
                if ( !ReferenceEquals( mapped, this.genericArguments[i] ) && arguments == null )
                {
                    arguments = (ITypeSignature[]) this.genericArguments.Clone();
                }

                if ( arguments != null )
                {
                    arguments[i] = mapped;
                }
            }

            // Returning this when nothing changed lets callers detect a substitution by reference
            // comparison, as the loop above does.
            return arguments == null ? this : new GenericTypeInstanceTypeSignature( this.GenericDefinition, arguments );
        }

        public override Type GetSystemType( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
        {
            Type definition = this.GenericDefinition.GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions );
            // If any part, the definition or one of the arguments, cannot be resolved, the whole
            // result is null.
            if ( definition == null )
            {
                return null;
            }

            Type[] arguments = new Type[this.genericArguments.Length];
            for ( int i = 0; i < arguments.Length; i++ )
            {
                arguments[i] = this.genericArguments[i].GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions );
                if ( arguments[i] == null )
                {
                    return null;
                }
            }

            return definition.MakeGenericType( arguments );
        }

        /// <summary>
        /// Value-type status, sealing and the type definition all come from the generic definition
        /// alone.
        /// </summary>
        public override bool? IsValueTypeSafe() => this.GenericDefinition.IsValueTypeSafe();

        internal override void SetIsValueType( bool isValueType ) => ((ITypeSignatureInternal) this.GenericDefinition).SetIsValueType( isValueType );

        public override bool IsSealed => this.GenericDefinition.IsSealed;

        /// <summary>
        /// No size is reported for a generic instance, even when it is a value type.
        /// </summary>
        public override int? GetValueSize() => null;

        public override TypeDefDeclaration GetTypeDefinition( BindingOptions bindingOptions = BindingOptions.Default )
            => this.GenericDefinition.GetTypeDefinition( bindingOptions );

        internal override bool Equals( ITypeSignature reference, BindingOptions options )
        {
            // A TypeSpec wrapper is unwrapped so that it compares by its signature.
            if ( reference is TypeSpecDeclaration typeSpec )
            {
                reference = typeSpec.Signature;
            }

            // A different argument count fails before the definitions are compared.
            if ( !( reference is GenericTypeInstanceTypeSignature other ) || other.genericArguments.Length != this.genericArguments.Length )
            {
                return false;
            }

            if ( !TypeEquals( this.GenericDefinition, other.GenericDefinition, options ) )
            {
                return false;
            }

            for ( int i = 0; i < this.genericArguments.Length; i++ )
            {
                if ( !TypeEquals( this.genericArguments[i], other.genericArguments[i], options ) )
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetCanonicalHashCode()
        {
            int hashCode = this.GenericDefinition.GetCanonicalHashCode();
            foreach ( ITypeSignature argument in this.genericArguments )
            {
                // Each argument's hash is folded in after the definition's, in order, so argument
                // order affects the hash.
                hashCode = CombineHashCodes( hashCode, argument.GetCanonicalHashCode() );
            }

            return hashCode;
        }

        /// <summary>
        /// Equal instances give 0 (arguments compared under <paramref name="genericMap"/>, generic parameters recorded as
        /// constraints); otherwise the distance to <paramref name="baseType"/> through the base type and interfaces of
        /// the definition, with the arguments of this instance.
        /// </summary>
        internal override int GetAssignmentDistance( ITypeSignature baseType, GenericMap genericMap, IsAssignableToOptions options,
                                                     GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap )
        {
            derivedGenericMap = genericMap;

            if ( baseType is TypeSpecDeclaration typeSpec )
            {
                baseType = typeSpec.Signature;
            }

            // The exact match requires the same definition and the same number of arguments. Each
            // pair of arguments must then have distance 0 under RequiresEquality, so List<string>
            // does not match List<object> here. A generic parameter on either side can still
            // succeed through the collector.
            if ( baseType is GenericTypeInstanceTypeSignature baseInstance &&
                 baseInstance.genericArguments.Length == this.genericArguments.Length &&
                 TypeEquals( this.GenericDefinition, baseInstance.GenericDefinition, BindingOptions.Default ) )
            {
                bool equal = true;
                // The loop stops at the first pair of arguments that is not equal.
                for ( int i = 0; i < this.genericArguments.Length && equal; i++ )
                {
                    ITypeSignatureInternal argument = (ITypeSignatureInternal) this.genericArguments[i].GetNakedType( TypeNakingOptions.Default | TypeNakingOptions.ForAssignmentDistance );
                    ITypeSignature baseArgument = baseInstance.genericArguments[i].GetNakedType( TypeNakingOptions.Default | TypeNakingOptions.ForAssignmentDistance );
                    equal = argument.GetAssignmentDistance( baseArgument, genericMap, options | IsAssignableToOptions.RequiresEquality,
                                                            genericConstraintCollector, out _ ) == 0;
                }

                if ( equal )
                {
                    return 0;
                }
            }

            // Under RequiresEquality, only the exact match above counts.
            if ( ( options & IsAssignableToOptions.RequiresEquality ) != 0 )
            {
                return -1;
            }

            // Without a definition, the base type and interfaces cannot be walked, so the result
            // is -1.
            TypeDefDeclaration typeDefinition = this.GetTypeDefinition();
            if ( typeDefinition == null )
            {
                return -1;
            }

            // The map that comes out of the inheritance walk replaces the initial genericMap as
            // derivedGenericMap.
            return GetInheritanceDistance( typeDefinition, this.GetGenericContext(), baseType, genericMap, options, genericConstraintCollector,
                                           out derivedGenericMap );
        }

        public override void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper )
        {
            // The caller's context bits are cleared and replaced with the generic-argument
            // context, which later stops arguments from getting a trailing assembly suffix.
            ReflectionNameOptions argumentOptions = ( options & ~ReflectionNameOptions.ContextMask ) | ReflectionNameOptions.GenericArgumentContext;
            // A serialized name wraps each argument in its own square brackets and
            // assembly-qualifies it, inside whichever outer brackets the options choose.
            bool serialized = ( options & ReflectionNameOptions.SerializedValue ) != 0;
            char open, close;

            // The options choose square or curly brackets; angle brackets are the default.
            switch ( options & ReflectionNameOptions.GenericBracketsMask )
            {
                case ReflectionNameOptions.SquareGenericBrackets:
                    open = '[';
                    close = ']';
                    break;

                case ReflectionNameOptions.CurlGenericBrackets:
                    open = '{';
                    close = '}';
                    break;

                default:
                    open = '<';
                    close = '>';
                    break;
            }

            // The definition is named without its assembly; the assembly, if asked for, follows the arguments.
            int start = stringBuilder.Length;
            this.GenericDefinition.WriteReflectionName( stringBuilder,
                                                        ( options & ~ReflectionNameOptions.UseAssemblyName ) | ReflectionNameOptions.IgnoreGenericTypeDefParameters,
                                                        mapper );

            if ( open == '{' )
            {
                // Documentation ids drop the arity (List`1 → List).
                RemoveArity( stringBuilder, start );
            }

            // The definition name is followed by the bracketed arguments, comma-separated with no
            // spaces.
            stringBuilder.Append( open );
            for ( int i = 0; i < this.genericArguments.Length; i++ )
            {
                if ( i > 0 )
                {
                    stringBuilder.Append( ',' );
                }

                if ( serialized )
                {
                    stringBuilder.Append( '[' );
                    this.genericArguments[i].WriteReflectionName( stringBuilder, argumentOptions | ReflectionNameOptions.UseAssemblyName, mapper );
                    stringBuilder.Append( ']' );
                }
                else
                {
                    this.genericArguments[i].WriteReflectionName( stringBuilder, argumentOptions, mapper );
                }
            }

            stringBuilder.Append( close );

            // The assembly suffix is added only at the outermost level; an argument gets its
            // assembly inside its own brackets instead.
            if ( ( options & ReflectionNameOptions.UseAssemblyName ) != 0 &&
                 ( options & ReflectionNameOptions.ContextMask ) != ReflectionNameOptions.GenericArgumentContext )
            {
                StringBuilder definitionName = new StringBuilder();
                // The definition is named again, this time with its assembly, and only the text
                // from its first top-level comma onward is kept. For example, from "N.List`1, Lib"
                // the suffix ", Lib" is appended.
                this.GenericDefinition.WriteReflectionName( definitionName, options | ReflectionNameOptions.IgnoreGenericTypeDefParameters, mapper );
                string name = definitionName.ToString();
                int comma = FindAssemblySeparator( name );
                if ( comma >= 0 )
                {
                    stringBuilder.Append( name, comma, name.Length - comma );
                }
            }
        }

        private static void RemoveArity( StringBuilder stringBuilder, int start )
        {
            // The scan walks back from the end over digits, and a backtick reached this way
            // truncates the text there; any other character stops the scan with no change.
            // "N.List`1" loses "`1", "N.List" stays as it is, and the character at start is never
            // examined.
            for ( int i = stringBuilder.Length - 1; i > start; i-- )
            {
                char c = stringBuilder[i];
                if ( c == '`' )
                {
                    stringBuilder.Length = i;
                    return;
                }

                if ( !char.IsDigit( c ) )
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Finds the comma that separates a type name from its assembly name (outside brackets).
        /// </summary>
        private static int FindAssemblySeparator( string name )
        {
            // Depth counts open brackets, so commas inside argument lists such as [[A, X],[B, Y]]
            // are skipped; -1 means there is no assembly part.
            int depth = 0;
            for ( int i = 0; i < name.Length; i++ )
            {
                switch ( name[i] )
                {
                    case '[':
                    case '<':
                        depth++;
                        break;

                    case ']':
                    case '>':
                        depth--;
                        break;

                    case ',':
                        if ( depth == 0 )
                        {
                            return i;
                        }

                        break;
                }
            }

            return -1;
        }

        internal override void Write( BufferWriter bufferWriter, ModuleWriter moduleWriter )
        {
            // The signature is written as the generic-instance element type, then the definition,
            // then the argument count as a compressed integer, then each argument in order.
            bufferWriter.WriteByte( (byte) CorElementType.GenericInstance );
            moduleWriter.WriteTypeDeclarationSignature( this.GenericDefinition, bufferWriter, true );
            bufferWriter.WriteCompressedUInt32( this.genericArguments.Length );
            foreach ( ITypeSignature argument in this.genericArguments )
            {
                WriteType( argument, bufferWriter, moduleWriter );
            }
        }

        /// <summary>
        /// The IL form is Definition&lt;arg,arg&gt;; each argument is written with its type kind
        /// and without the serialized-reference form.
        /// </summary>
        internal override void WriteILReference( ILWriter writer, GenericMap genericMap, WriteTypeReferenceOptions options )
        {
            ((ITypeSignatureInternal) this.GenericDefinition).WriteILReference( writer, genericMap, options );
            writer.WriteSymbol( '<' );
            for ( int i = 0; i < this.genericArguments.Length; i++ )
            {
                if ( i > 0 )
                {
                    writer.WriteSymbol( ',' );
                }

                ((ITypeSignatureInternal) this.genericArguments[i]).WriteILReference( writer, genericMap, ( options | WriteTypeReferenceOptions.WriteTypeKind ) & ~WriteTypeReferenceOptions.SerializedTypeReference );
            }

            writer.WriteSymbol( '>' );
        }
    }
}
