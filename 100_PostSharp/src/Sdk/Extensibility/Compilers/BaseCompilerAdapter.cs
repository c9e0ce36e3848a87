/*
 * Works out how a compiler produced each declaration and links compiler-generated state machines
 * back to the method that creates them. DetectLanguage guesses an assembly's source language from
 * three things in turn: debug documents, referenced assemblies, then type names.
 * GetStateMachineInfo, GetParameterKind and the type overload of GetSemanticInfo cache their
 * results as tags on the declaration, so a repeated query skips the analysis. The member overloads
 * of GetSemanticInfo are computed on every call, but they rely on the cached result for the
 * declaring type. Rules that depend on the compiler are left to abstract members: iterator
 * detection, backing-field naming, anonymous and local function names, and extension blocks. State
 * machine lookup depends on the current project's method-usage and generic-instance index
 * services.
 */
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Tasks;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace PostSharp.Sdk.Extensibility.Compilers
{
    /// <summary>
    /// Concrete adapters supply the abstract, compiler-specific rules, and the shared
    /// classification logic here calls them.
    /// </summary>
    internal abstract class BaseCompilerAdapter : ICompilerAdapterService
    {
        /// <summary>
        /// Tag keys for the cached state machine info, type semantic info and parameter kind. Each
        /// key is registered once per process, and every adapter instance shares it.
        /// </summary>
        private static readonly TagId stateMachineInfoTagId = TagId.Register( "784C39DF-854A-4C29-88A3-EC1BD51686A2" );
        private static readonly TagId semanticInfoTagId = TagId.Register( "A3BAD68C-8F89-402D-8814-BA68692950DC" );
        private static readonly TagId parameterDirectionTagId = TagId.Register( "C0205D20-5415-41DC-88D4-2EABD67A284D" );

        /// <summary>
        /// Compared in DetectLanguage against the language id of the debug documents. These fields
        /// are public and mutable statics, not constants.
        /// </summary>
        public static Guid CppLanguageId = Guid.Parse( "3A12D0B7-C26C-11D0-B442-00A0244A1DD2" );
        public static Guid CSharpLanguageId = Guid.Parse( "3F5162F8-07C6-11D3-9053-00C04FA302A1" );
        public static Guid FSharpLanguageId = Guid.Parse( "AB4F38C9-B6E6-43BA-BE3B-58080B2CCCE3" );
        public static Guid VBLanguageId = Guid.Parse( "3A12D0B8-C26C-11D0-B442-00A0244A1DD2" );
        /// <summary>
        /// Maps the prefix before the first underscore of a special-name method to its role.
        /// Matching is ordinal and case-sensitive. For example, "get_Item" maps to Getter and
        /// "op_Addition" maps to UserDefinedOperator.
        /// </summary>
        private static readonly Dictionary<string, Semantics> specialMethodNames =  new Dictionary<string, Semantics>( StringComparer.Ordinal )
            {
                { "get", Semantics.Getter },
                { "set", Semantics.Setter },
                { "add", Semantics.EventAdder },
                { "remove", Semantics.EventRemover },
                { "raiser", Semantics.EventRaiser },
                { "op", Semantics.UserDefinedOperator }
            };

        /// <summary>
        /// Resolved once from the module given to the constructor. HasCompilerGeneratedAttribute
        /// tests every declaration against this single type.
        /// </summary>
        private readonly IType compilerGeneratedAttributeType;

        /// <summary>
        /// Called by GetStateMachineInfo only after no async attribute matched. Through the ref
        /// parameter, an implementation can report the state machine type along with the kind.
        /// Returning None lets the MoveNext reverse lookup run.
        /// </summary>
        protected abstract StateMachineKind DetectIteratorStateMachine( MethodDefDeclaration publicMethod, ref TypeDefDeclaration stateMachineTypeDef );

        /// <summary>
        /// Called only with a kind other than None. The state machine type passed in is whichever
        /// one the detection step found.
        /// </summary>
        protected abstract StateMachineInfo CreateStateMachineInfo( StateMachineKind stateMachineKind, MethodDefDeclaration publicMethod, TypeDefDeclaration stateMachineType );

        public abstract bool IsIteratorStateMachineType( TypeDefDeclaration typeDef );

        /// <summary>
        /// FindStateMachinePublicMethod uses this when the state machine type has no ".ctor"
        /// method. It looks up a field with this name, and the field's users are searched instead.
        /// </summary>
        protected abstract string StateMachineStateFieldName { get; }

        public abstract FieldInfo GetBackingField( PropertyInfo propertyInfo );

        public abstract FieldDefDeclaration GetBackingField( PropertyDeclaration property );

        public abstract string? GetAutomaticPropertyName( string fieldName );

        public abstract bool IsAnonymousMethodName( string methodName );

        public abstract string? ParseLocalFunctionName( string methodName );

        public abstract bool IsExtensionBlockMemberImplementation( MetadataDeclaration declaration );

        public abstract bool IsExtensionBlockMetadata( MetadataDeclaration declaration );

        public abstract MethodDefDeclaration? GetExtensionBlockImplementationFromMetadata( MetadataDeclaration declaration );

        /// <summary>
        /// Checks run from strongest evidence to weakest. If every debug document shares
        /// CSharpLanguageId, the result is "C#". Mixed ids, no debug reader or no documents fall
        /// through to the reference and type-name checks. The method returns null only when all
        /// documents agree on an id that none of the four fields match.
        /// </summary>
        public static string? DetectLanguage( AssemblyEnvelope assembly )
        {
            ModuleDeclaration module = assembly.ManifestModule;

            // When we have debug information and a language id in that information:
            if ( module.DebugReader != null )
            {
                // Null means no document has been seen yet. After the loop, it also means the
                // documents disagreed.
                Guid? foundLanguage = null;

                foreach ( var document in module.DebugReader.Documents )
                {
                    if ( foundLanguage == null )
                    {
                        foundLanguage = document.Language;
                    }
                    else if ( foundLanguage != document.Language )
                    {
                        // Clearing the value on a mismatch makes mixed-language modules skip the
                        // id matching below and use the heuristics.
                        foundLanguage = null;
                        break;
                    }
                }

                if ( foundLanguage == CppLanguageId )
                {
                    return "C++";
                }
                else if ( foundLanguage == CSharpLanguageId )
                {
                    return "C#";
                }
                else if ( foundLanguage == FSharpLanguageId )
                {
                    return "F#";
                }
                else if ( foundLanguage == VBLanguageId )
                {
                    return "VB";
                }
                else if ( foundLanguage != null )
                {
                    // A single, unrecognized language id ends detection with null rather than
                    // falling back to the heuristics.
                    return null;
                }
            }

            // Check if it uses F# or VB assemblies.
            foreach ( var assemblyRef in module.AssemblyRefs )
            {
                // References are scanned in order, and the first one named exactly "FSharp.Core"
                // or "Microsoft.VisualBasic" decides the result.
                if ( StringComparer.Ordinal.Equals( assemblyRef.Name, "FSharp.Core" ) )
                {
                    return "F#";
                }
                else if ( StringComparer.Ordinal.Equals( assemblyRef.Name, "Microsoft.VisualBasic" ) )
                {
                    return "VB";
                }
            }

            // Check if it uses an internal types defined by a compiler.
            foreach ( var type in module.Types )
            {
                // This is a substring search, so a marker anywhere in any type name counts.
                if ( type.Name.IndexOf( "<CppImplementationDetails>", StringComparison.Ordinal ) != -1 )
                {
                    return "C++";
                }
            }

            // Let's live with C#.
            return "C#";
        }

        /// <summary>
        /// Accepts either the method that owns a state machine or a MoveNext method inside one.
        /// Three strategies are tried in order: async attributes, DetectIteratorStateMachine, and a
        /// reverse lookup from MoveNext. When all of them fail, a NullStateMachineInfo is produced
        /// and cached, so the analysis does not repeat.
        /// </summary>
        public StateMachineInfo GetStateMachineInfo( MethodDefDeclaration method )
        {
            // A tag set by an earlier call, on this method or through its MoveNextMethod,
            // short-circuits the whole analysis.
            var groverInfo = method.GetTag<StateMachineInfo>( stateMachineInfoTagId );

            if ( groverInfo != null )
                return groverInfo;

            StateMachineKind metadataType = StateMachineKind.None;

            // Starts as the queried method. Only the MoveNext fallback replaces it with the method
            // that creates the state machine.
            MethodDefDeclaration? publicMethod = method;
            TypeDefDeclaration? stateMachineTypeDef = null;

            // Methods without a body, such as abstract or extern ones, skip detection and end with
            // NullStateMachineInfo.
            if ( method.HasBody )
            {
                // Try detection from metadata.
                foreach ( CustomAttributeDeclaration attribute in method.CustomAttributes )
                {
                    // The attribute is identified by comparing the full name string of its
                    // declaring type, not by resolving the type.
                    string attributeName = attribute.Constructor.DeclaringType.Name;

                    if ( attributeName.Equals( "System.Runtime.CompilerServices.AsyncStateMachineAttribute", StringComparison.Ordinal ) )
                    {
                        metadataType = StateMachineKind.Asynchronous;
                    }
                    else if ( attributeName.Equals( "System.Runtime.CompilerServices.AsyncIteratorStateMachineAttribute", StringComparison.Ordinal ) )
                    {
                        metadataType = StateMachineKind.AsynchronousIterator;
                    }

                    // Once an async attribute has been seen, the loop stops. Unrelated attributes
                    // leave the kind at None, and the loop continues.
                    if ( metadataType != StateMachineKind.None )
                    {
                        // The attribute's first constructor argument names the state machine type.
                        // The code resolves it to its definition so it can be handed to
                        // CreateStateMachineInfo.
                        ITypeSignature typeSignature = (ITypeSignature) attribute.ConstructorArguments[0].Value.Value!;
                        stateMachineTypeDef = typeSignature.GetTypeDefinition();
                        break;
                    }
                }

                // Try detection from type name.
                if ( metadataType == StateMachineKind.None )
                {
                    metadataType = DetectIteratorStateMachine( method, ref stateMachineTypeDef );
                }

                if ( metadataType == StateMachineKind.None )
                {
                    // Unknown compiler.

                    if ( method.DeclaringType != null && string.Equals( method.Name, "MoveNext", StringComparison.Ordinal ) )
                    {
                        // If we have a MoveNext method in a class that has an async state machine, we are in
                        // the state machine.

                        if ( IsAsyncStateMachineType( method.DeclaringType ) )
                        {
                            // If no creating method is found, the kind stays None. The
                            // NullStateMachineInfo is then created for the MoveNext method itself.
                            MethodDefDeclaration? stateMachinePublicMethod = FindStateMachinePublicMethod( method );
                            if ( stateMachinePublicMethod != null )
                            {
                                publicMethod = stateMachinePublicMethod;
                                metadataType = StateMachineKind.Asynchronous;
                                stateMachineTypeDef = method.DeclaringType;
                            }
                        }
                        else if ( IsIteratorStateMachineType( method.DeclaringType ) )
                        {
                            MethodDefDeclaration? stateMachinePublicMethod = FindStateMachinePublicMethod( method );
                            if ( stateMachinePublicMethod != null )
                            {
                                publicMethod = stateMachinePublicMethod;
                                metadataType = StateMachineKind.Iterator;
                                stateMachineTypeDef = method.DeclaringType;
                            }
                        }
                    }
                }
            }

            if ( metadataType != StateMachineKind.None )
            {
                groverInfo = CreateStateMachineInfo( metadataType, publicMethod, stateMachineTypeDef! );
            }
            else
            {
                groverInfo = new NullStateMachineInfo( publicMethod );
            }

            // The info is stored on publicMethod and, when it has one, on its MoveNextMethod.
            // Later queries through either declaration then return the same object.
            publicMethod.SetTag( stateMachineInfoTagId, groverInfo );

            if ( groverInfo.MoveNextMethod != null )
            {
                groverInfo.MoveNextMethod.SetTag( stateMachineInfoTagId, groverInfo );
            }

            return groverInfo;
        }

        /// <summary>
        /// Identifies an async state machine by a directly implemented interface whose reflection
        /// name matches, compared ordinally. It is virtual, so an adapter can widen the test.
        /// </summary>
        public virtual bool IsAsyncStateMachineType( TypeDefDeclaration typeDef )
        {
            foreach ( var @interface in typeDef.InterfaceImplementations )
            {
                if ( string.Equals( @interface.ImplementedInterface.GetReflectionName(), "System.Runtime.CompilerServices.IAsyncStateMachine", StringComparison.Ordinal ) )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null tag means "not yet computed". Storing the nullable value caches every kind,
        /// including the first enum value.
        /// </summary>
        public ParameterKind GetParameterKind( ParameterDeclaration parameter )
        {
            var tag = parameter.GetTag<ParameterKind?>( parameterDirectionTagId );

            if ( tag != null )
            {
                return tag.Value;
            }

            ParameterKind kind = this.GetParameterKindImpl( parameter );

            parameter.SetTag<ParameterKind?>( parameterDirectionTagId, kind );

            return kind;

        }

        /// <summary>
        /// Ordinal -1 marks the return value. By-ref with -1 gives RefReturnValue. By-ref with the
        /// Out attribute gives OutParameter, and any other by-ref gives RefParameter. A non-by-ref
        /// type gives RegularReturnValue for -1 and RegularParameter otherwise.
        /// </summary>
        protected virtual ParameterKind GetParameterKindImpl( ParameterDeclaration parameter )
        {
            if ( parameter.ParameterType.IsByRef() )
            {
                if ( parameter.Ordinal == -1 )
                {

                    return ParameterKind.RefReturnValue;
                }

                else if ( ( parameter.Attributes & System.Reflection.ParameterAttributes.Out ) == System.Reflection.ParameterAttributes.Out )
                {
                    return ParameterKind.OutParameter;
                }
                else
                {
                    return ParameterKind.RefParameter;
                }
            }
            else
            {

                if ( parameter.Ordinal == -1 )
                {
                    return ParameterKind.RegularReturnValue;
                }

                return ParameterKind.RegularParameter;
            }
        }

        /// <summary>
        /// The base adapter treats no type as by-ref-like. Subclasses decide by overriding this.
        /// </summary>
        public virtual bool IsByRefLikeType( INamedType type )
        {
            return false;
        }

        /// <summary>
        /// A generic instance such as Span&lt;int&gt; is reduced to its generic definition before
        /// the named-type check. Signatures that are not named types, such as arrays or pointers,
        /// give false.
        /// </summary>
        public bool IsByRefLikeType( ITypeSignature type )
        {
            INamedType? namedType;

            if ( type.IsGenericInstance )
            {
                namedType = ( (GenericTypeInstanceTypeSignature) type.GetNakedType( TypeNakingOptions.Default ) ).GenericDefinition;
            }
            else
            {
                namedType = type as INamedType;

                if ( namedType == null )
                {
                    return false;
                }
            }

            return this.IsByRefLikeType( namedType );


        }

        /// <summary>
        /// Finds the method that instantiates the state machine by looking up who uses the type's
        /// constructor. It returns null when the type has neither a ".ctor" nor the state field,
        /// when a required index service is missing, or when no user outside the type exists.
        /// </summary>
        private MethodDefDeclaration? FindStateMachinePublicMethod( MethodDefDeclaration moveNextMethod )
        {
            // Find all the constructors and use the first one.
            TypeDefDeclaration type = moveNextMethod.DeclaringType!;
            // GetOneByName returns a single ".ctor", so a type with several constructors is
            // searched through that one only.
            MetadataDeclaration? constructor = type.Methods.GetOneByName( ".ctor" );

            if ( constructor == null )
            {
                constructor = type.Fields.GetByName( this.StateMachineStateFieldName );
            }

            if ( constructor == null )
                return null;

            IIndexMethodUsageService? indexMethodUsageService = PostSharpEnvironment.CurrentProject.GetServiceChecked<IIndexMethodUsageService>();
            if ( indexMethodUsageService == null )
            {
                return null;
            }

            // Code outside a generic state machine references constructed instances of the
            // constructor, not the definition itself. Each instance is therefore searched, and the
            // first one that has an outside user wins.
            if ( type.IsGenericDefinition )
            {
                IIndexGenericInstancesService? indexGenericInstanceService = PostSharpEnvironment.CurrentProject.GetServiceChecked<IIndexGenericInstancesService>();

                if ( indexGenericInstanceService == null )
                {
                    return null;
                }

                foreach ( MetadataDeclaration genericConstructor in indexGenericInstanceService.GetGenericInstances( constructor ) )
                {
                    MethodDefDeclaration? publicMethod = GetMethodUsingConstructor( genericConstructor, type, indexMethodUsageService );

                    if ( publicMethod != null )
                    {
                        return publicMethod;
                    }
                }


                return null;
            }
            else
            {
                return GetMethodUsingConstructor( constructor, type, indexMethodUsageService );
            }

        }

        /// <summary>
        /// Users declared inside the state machine type are skipped, because they are not the
        /// method that owns it. The first remaining user in the collection's order is returned.
        /// </summary>
        private static MethodDefDeclaration? GetMethodUsingConstructor( MetadataDeclaration constructor, TypeDefDeclaration stateMachineType, IIndexMethodUsageService indexMethodUsageService )
        {
            ICollection<MethodDefDeclaration> users = indexMethodUsageService.GetUsedBy( constructor );
            foreach ( MethodDefDeclaration user in users )
            {
                if ( !stateMachineType.Equals( user.DeclaringType ) )
                {
                    return user;
                }
            }

            return null;
        }

        /// <summary>
        /// Modifiers are stripped first. IEnumerable&lt;int&gt; becomes a generic instance whose
        /// definition is compared with IEnumerable&lt;&gt;, while a plain IEnumerator is compared
        /// directly. Any other return type gives false.
        /// </summary>
        protected bool IsIteratorReturnType( ITypeSignature publicMethodReturnType )
        {
            // Obtains the Assets for the return type's own module through the module cache's
            // GetItem, passing a factory that builds them.
            Assets assets = publicMethodReturnType.Module.Cache.GetItem( () => new Assets( publicMethodReturnType.Module ) );

            ITypeSignature nakedType = publicMethodReturnType.GetNakedType( TypeNakingOptions.Default );

            if ( nakedType is GenericTypeInstanceTypeSignature genericType )
            {
                return genericType.GenericDefinition.Equals( assets.GenericIEnumerableType ) ||
                       genericType.GenericDefinition.Equals( assets.GenericIEnumeratorType );
            }

            return nakedType.Equals( assets.NonGenericIEnumerableType ) || nakedType.Equals( assets.NonGenericIEnumeratorType );
        }

        /// <summary>
        /// The attribute type is bound with DontThrowException, so constructing an adapter does not
        /// throw when the module cannot resolve it.
        /// </summary>
        protected BaseCompilerAdapter( ModuleDeclaration module )
        {
            this.compilerGeneratedAttributeType = module.Cache.GetType( typeof( CompilerGeneratedAttribute ), Sdk.CodeModel.BindingOptions.DontThrowException );
        }

        private bool HasCompilerGeneratedAttribute( MetadataDeclaration declaration )
        {
            var hasAttribute = declaration.CustomAttributes.Contains( this.compilerGeneratedAttributeType );
            return hasAttribute;
        }

        /// <summary>
        /// Walks outward through the enclosing types. A type nested anywhere inside a type marked
        /// CompilerGenerated counts as compiler-generated itself.
        /// </summary>
        private bool FindCompilerGeneratedAttribute( TypeDefDeclaration? type )
        {
            for ( ; type != null; type = type.DeclaringType )
            {
                if ( this.HasCompilerGeneratedAttribute( type ) )
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Both compiler-generated and user outcomes are cached as a tag. Async detection is
        /// checked before iterator detection, so a type matching both is reported as an async state
        /// machine.
        /// </summary>
        public SemanticInfo GetSemanticInfo( TypeDefDeclaration type )
        {
            var semantic = type.GetTag<SemanticInfo?>( semanticInfoTagId );

            if ( semantic != null )
            {
                return semantic.Value;
            }

            SemanticInfo newSemantic;

            if ( this.FindCompilerGeneratedAttribute( type ) )
            {
                if ( this.IsAsyncStateMachineType( type ) )
                {
                    newSemantic = new SemanticInfo( Semantics.AsyncStateMachineType, DeclarationFlags.InternalImplementation | DeclarationFlags.CompilerGenerated );
                }
                else if ( this.IsIteratorStateMachineType( type ) )
                {
                    newSemantic = new SemanticInfo( Semantics.IteratorStateMachineType, DeclarationFlags.InternalImplementation | DeclarationFlags.CompilerGenerated );
                }
                else
                {
                    newSemantic = new SemanticInfo( Semantics.GeneralCompilerGenerated, DeclarationFlags.InternalImplementation | DeclarationFlags.CompilerGenerated );
                }
            }
            else
            {
                newSemantic = new SemanticInfo( Semantics.UserType, DeclarationFlags.None );

                // Check for VB automatically generated type.
                if ( type.Attributes.HasFlag( TypeAttributes.ClassSemanticsMask ) &&
                    type.DeclaringType != null &&
                    type.Name[0] == '_' )
                {
                    string name = type.DeclaringType.Name;

                    // Keeps only the part after the last dot. A name with no dot, or a leading
                    // dot, is left whole.
                    int lastDot = name.LastIndexOf( '.' );
                    if ( lastDot > 0 )
                        name = name.Substring( lastDot + 1 );

                    if ( type.Name == "_" + name )
                    {
                        foreach ( var attr in type.DeclaringType.CustomAttributes )
                        {
                            var attributeType = (INamedType) attr.Constructor.DeclaringType;

                            if ( attributeType.Name == "Microsoft.VisualBasic.ComClassAttribute" &&
                                attributeType.DeclaringAssembly.Name == "Microsoft.VisualBasic" )
                            {
                                newSemantic = new SemanticInfo( Semantics.VisualBasicClassCompilerGenerated, DeclarationFlags.InternalImplementation | DeclarationFlags.CompilerGenerated );
                                break;
                            }
                        }
                    }
                }
            }

            type.SetTag<SemanticInfo?>( semanticInfoTagId, newSemantic );
            return newSemantic;
        }

        /// <summary>
        /// Not cached. The checks run in order: the name prefix, then the declaring type's
        /// semantics, then the field's own attribute. A "CS$" field is therefore classified before
        /// its type is even examined.
        /// </summary>
        public SemanticInfo GetSemanticInfo( FieldDefDeclaration fieldDef )
        {
            if ( fieldDef.Name.StartsWith( "CS$", StringComparison.Ordinal ) )
            {
                return new SemanticInfo( Semantics.AnonymousTypeCapture, DeclarationFlags.InternalImplementation | DeclarationFlags.CompilerGenerated );
            }

            SemanticInfo declaringTypeSemantic = this.GetSemanticInfo( fieldDef.DeclaringType );

            if ( declaringTypeSemantic.IsCompilerGenerated )
            {
                return new SemanticInfo( Semantics.CompilerGeneratedMemberInCompilerGeneratedType, declaringTypeSemantic.Flags );
            }

            if ( this.HasCompilerGeneratedAttribute( fieldDef ) )
            {
                // Only fields that carry the attribute are checked for the backing-field suffix,
                // the invariant flag name, or a same-named event. Anything else that carries the
                // attribute is a generic CompilerGeneratedField.
                if ( fieldDef.Name.EndsWith( ">k__BackingField", StringComparison.Ordinal ) )
                {
                    return new SemanticInfo( Semantics.AutomaticPropertyBackingField, DeclarationFlags.CompilerGenerated );
                }
                else if ( fieldDef.Name == "$evaluatingInvariant$" )
                {
                    return new SemanticInfo( Semantics.InvariantFlag, DeclarationFlags.InternalImplementation | DeclarationFlags.CompilerGenerated );

                }
                else if ( fieldDef.DeclaringType.Events.GetByName( fieldDef.Name ) != null )
                {
                    return new SemanticInfo( Semantics.EventBackingField, DeclarationFlags.CompilerGenerated );
                }
                else
                {
                    return new SemanticInfo( Semantics.CompilerGeneratedField, DeclarationFlags.CompilerGenerated );
                }
            }

            return new SemanticInfo( Semantics.UserField, DeclarationFlags.None );
        }

        /// <summary>
        /// Extension-block metadata is checked first and is the only case here that adds the Hidden
        /// flag.
        /// </summary>
        public SemanticInfo GetSemanticInfo( PropertyDeclaration property )
        {
            if ( this.IsExtensionBlockMetadata( property ) )
            {
                return new SemanticInfo( Semantics.CompilerGeneratedProperty, DeclarationFlags.CompilerGenerated | DeclarationFlags.InternalImplementation | DeclarationFlags.Hidden );
            }

            // The declaring type is resolved to its definition, so the cached type classification
            // is reused.
            SemanticInfo declaringTypeSemantic = this.GetSemanticInfo( property.DeclaringType.GetTypeDefinition() );

            if ( declaringTypeSemantic.IsCompilerGenerated )
            {
                return new SemanticInfo( Semantics.CompilerGeneratedMemberInCompilerGeneratedType, declaringTypeSemantic.Flags );
            }

            if ( this.HasCompilerGeneratedAttribute( property ) )
            {
                return new SemanticInfo( Semantics.CompilerGeneratedProperty, DeclarationFlags.CompilerGenerated );

            }

            return new SemanticInfo( Semantics.UserProperty, DeclarationFlags.None );
        }

        public SemanticInfo GetSemanticInfo( EventDeclaration @event )
        {
            SemanticInfo declaringTypeSemantic = this.GetSemanticInfo( @event.DeclaringType.GetTypeDefinition() );

            if ( declaringTypeSemantic.IsCompilerGenerated )
            {
                return new SemanticInfo( Semantics.CompilerGeneratedMemberInCompilerGeneratedType, declaringTypeSemantic.Flags );
            }

            if ( this.HasCompilerGeneratedAttribute( @event ) )
            {
                return new SemanticInfo( Semantics.CompilerGeneratedEvent, DeclarationFlags.CompilerGenerated );
            }
            else
            {
                return new SemanticInfo( Semantics.UserEvent, DeclarationFlags.None );
            }
        }

        /// <summary>
        /// The order matters. Anonymous and local-function names are tested before the declaring
        /// type, so a lambda inside a compiler-generated closure type is reported as
        /// AnonymousFunction rather than as a member of a compiler-generated type.
        /// </summary>
        public SemanticInfo GetSemanticInfo( MethodDefDeclaration methodDef )
        {
            if ( this.IsAnonymousMethodName( methodDef.Name ) )
            {
                return new SemanticInfo( Semantics.AnonymousFunction, DeclarationFlags.InternalImplementation );
            }

            if ( this.ParseLocalFunctionName( methodDef.Name ) != null )
            {
                return new SemanticInfo( Semantics.LocalFunction, DeclarationFlags.InternalImplementation );
            }

            if ( this.IsExtensionBlockMetadata( methodDef ) )
            {
                return new SemanticInfo( Semantics.CompilerGeneratedMethod, DeclarationFlags.InternalImplementation | DeclarationFlags.CompilerGenerated );
            }

            SemanticInfo declaringTypeSemantic = this.GetSemanticInfo( methodDef.DeclaringType );

            if ( declaringTypeSemantic.IsCompilerGenerated )
            {
                return new SemanticInfo( Semantics.CompilerGeneratedMemberInCompilerGeneratedType, declaringTypeSemantic.Flags );
            }

            Semantics semantics = Semantics.UserMethod;

            // Either special-name flag is enough to leave the UserMethod category.
            if ( ( methodDef.Attributes & ( MethodAttributes.SpecialName | MethodAttributes.RTSpecialName ) ) != 0 )
            {
                semantics = Semantics.OtherSpecialMethod;

                if ( string.Equals( methodDef.Name, ".ctor", StringComparison.Ordinal ) )
                {
                    semantics = Semantics.Constructor;
                }
                else if ( string.Equals( methodDef.Name, ".cctor", StringComparison.Ordinal ) )
                {
                    semantics = Semantics.StaticConstructor;
                }
                else
                {
                    // For example, "get_Item" gives the prefix "get" and the role Getter. A
                    // special-name method without an underscore stays OtherSpecialMethod.
                    int asciiUnderscore = methodDef.Name.IndexOf( "_", StringComparison.Ordinal );

                    if ( asciiUnderscore >= 0 )
                    {
                        string someName = methodDef.Name.Substring( 0, asciiUnderscore );

                        // A failed TryGetValue overwrites semantics with its default value, so the
                        // following line restores OtherSpecialMethod. An example is the unknown
                        // prefix in "foo_bar".
                        if ( !specialMethodNames.TryGetValue( someName, out semantics ) )
                        {
                            semantics = Semantics.OtherSpecialMethod;
                        }
                    }
                }

            }

            // Only Constructor and UserMethod are renamed. Getters, operators and the other
            // special roles keep their kind and only gain the CompilerGenerated flag.
            if ( this.HasCompilerGeneratedAttribute( methodDef ) )
            {
                if ( semantics == Semantics.Constructor )
                {
                    semantics = Semantics.CompilerGeneratedConstructor;
                }
                else if ( semantics == Semantics.UserMethod )
                {
                    semantics = Semantics.CompilerGeneratedMethod;
                }

                return new SemanticInfo( semantics, DeclarationFlags.CompilerGenerated );
            }
            else
            {
                return new SemanticInfo( semantics, DeclarationFlags.None );
            }
        }

        /// <summary>
        /// A parameter takes the flags of its method when that method is compiler-generated.
        /// Otherwise it is a user parameter, even in a special method.
        /// </summary>
        public SemanticInfo GetSemanticInfo( ParameterDeclaration parameter )
        {
            SemanticInfo declaringMethodSemantic = this.GetSemanticInfo( parameter.DeclaringMethod );

            if ( declaringMethodSemantic.IsCompilerGenerated )
            {
                return new SemanticInfo( Semantics.CompilerGeneratedParameter, declaringMethodSemantic.Flags );
            }

            return new SemanticInfo( Semantics.UserParameter, DeclarationFlags.None );
        }

        /// <summary>
        /// Dispatches on the metadata token type to the typed overloads. Any other declaration kind
        /// gets the neutral Declaration semantics with no flags.
        /// </summary>
        public SemanticInfo GetSemanticInfo( MetadataDeclaration declaration )
        {
            switch ( declaration.GetTokenType() )
            {
                case TokenType.TypeDef:
                    return this.GetSemanticInfo( (TypeDefDeclaration) declaration );
                case TokenType.MethodDef:
                    return this.GetSemanticInfo( (MethodDefDeclaration) declaration );
                case TokenType.FieldDef:
                    return this.GetSemanticInfo( (FieldDefDeclaration) declaration );
                case TokenType.Property:
                    return this.GetSemanticInfo( (PropertyDeclaration) declaration );
                case TokenType.Event:
                    return this.GetSemanticInfo( (EventDeclaration) declaration );
                case TokenType.ParamDef:
                    return this.GetSemanticInfo( (ParameterDeclaration) declaration );
                default:
                    return new SemanticInfo( Semantics.Declaration, DeclarationFlags.None );
            }
        }

        /// <summary>
        /// Looks only at the type's own interface list, and only for the non-generic IEnumerable.
        /// Interfaces inherited from base types are not examined here.
        /// </summary>
        protected bool IsIEnumerableType(TypeDefDeclaration typeDef)
        {
            Assets assets = typeDef.Module.Cache.GetItem(() => new Assets(typeDef.Module));

            foreach (var iface in typeDef.InterfaceImplementations)
            {
                if (iface.ImplementedInterface.Equals(assets.NonGenericIEnumerableType))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Holds the four collection interface types resolved against one module. The generic ones
        /// are open definitions, which is what GenericDefinition is compared with in
        /// IsIteratorReturnType.
        /// </summary>
        protected class Assets
        {
            public readonly IType GenericIEnumerableType;
            public readonly IType GenericIEnumeratorType;

            public readonly IType NonGenericIEnumerableType;
            public readonly IType NonGenericIEnumeratorType;



            public Assets( ModuleDeclaration module )
            {
                this.GenericIEnumerableType = module.Cache.GetType( typeof( System.Collections.Generic.IEnumerable<> ) );
                this.GenericIEnumeratorType = module.Cache.GetType( typeof( System.Collections.Generic.IEnumerator<> ) );

                this.NonGenericIEnumerableType = module.Cache.GetType( typeof( System.Collections.IEnumerable ) );
                this.NonGenericIEnumeratorType = module.Cache.GetType( typeof( System.Collections.IEnumerator ) );
            }
        }
    }
}
