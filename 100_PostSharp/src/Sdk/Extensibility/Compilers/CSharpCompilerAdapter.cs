/*
 * Adapts C# compiler metadata conventions to the code model. It recognizes extension blocks
 * (nested types whose names start with "<G>$" or "<M>$") and pairs their members with the static
 * methods of the enclosing class that implement them. It also detects iterator state machines,
 * maps automatic properties to their backing fields, recognizes anonymous methods and local
 * functions by name, and classifies ref-readonly parameters and by-ref-like types. The extension
 * queries all go through per-type maps built by GetExtensionMethodDeclarationMapsCore, which
 * compares signatures with TypesMatchForExtensionBlock. Results are memoized in two per-instance
 * dictionaries, and by-ref-like checks are memoized in a tag on the type, so repeated queries do
 * not rescan metadata.
 */
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Tasks;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Type = System.Type;
using System.Runtime.CompilerServices;

namespace PostSharp.Sdk.Extensibility.Compilers
{
    /// <summary>
    /// C# specialization of BaseCompilerAdapter. It is bound to one module, because the constructor
    /// resolves the marker attribute against that module and both caches hold declarations from it.
    /// </summary>
    internal class CSharpCompilerAdapter : BaseCompilerAdapter
    {
        /// <summary>
        /// Resolved once in the constructor and null when the module cannot bind it. In that case
        /// GetExtensionMarkerName yields null for every candidate, so FindInstanceExtension never
        /// matches: a marker type's name, which starts with "&lt;M&gt;$", cannot equal null.
        /// </summary>
        private readonly ITypeSignature extensionMarkerAttribute;

        private const string backingFieldPrefix = "<";
        /// <summary>
        /// Used by GetBackingField(PropertyDeclaration); the other two backing-field methods
        /// declare local constants with the same values.
        /// </summary>
        private const string backingFieldSuffix = ">k__BackingField";

        // Cache for IsExtensionBlockMetadata: maps a declaration to whether it is an extension block member.
        private readonly Dictionary<MetadataDeclaration, bool> isExtensionBlockMetadataCache = new Dictionary<MetadataDeclaration, bool>();

        // Cache for GetExtensionMethodDeclarationMaps: maps a declaring type to the maps between its methods
        // and the members of its extension blocks.
        private readonly Dictionary<TypeDefDeclaration, (Dictionary<MethodDefDeclaration, MethodDefDeclaration> methodToImpl
                , Dictionary<MethodDefDeclaration, MethodDefDeclaration> implToMethod)> extensionDeclarationMapCache
            = new Dictionary<TypeDefDeclaration, (Dictionary<MethodDefDeclaration, MethodDefDeclaration>, Dictionary<MethodDefDeclaration, MethodDefDeclaration>)>();

        /// <summary>
        /// Two lookups, each with DontThrowException so that a failed lookup leaves null instead of
        /// throwing. The first names the System.Runtime assembly; the fallback omits the assembly
        /// and adds OnlyDefinition.
        /// </summary>
        public CSharpCompilerAdapter( ModuleDeclaration module )
          : base( module )
        {
            // Note: ExtensionMarkerAttribute may be absent when the type doesn't define any extension members.
            this.extensionMarkerAttribute = module.FindType(
                "System.Runtime.CompilerServices.ExtensionMarkerAttribute, System.Runtime",
                BindingOptions.OnlyExisting | BindingOptions.DontThrowException );

            // Reached only when the assembly-qualified lookup found nothing. If this lookup also
            // fails, the field stays null.
            if (extensionMarkerAttribute == null)
            {
                this.extensionMarkerAttribute = module.FindType(
                                "System.Runtime.CompilerServices.ExtensionMarkerAttribute",
                                BindingOptions.OnlyExisting | BindingOptions.DontThrowException | BindingOptions.OnlyDefinition);
            }
        }

        /// <summary>
        /// Both true and false are stored, so each declaration is classified by
        /// IsExtensionBlockMetadataCore at most once per adapter.
        /// </summary>
        public override bool IsExtensionBlockMetadata( MetadataDeclaration declaration )
        {
            if ( !isExtensionBlockMetadataCache.TryGetValue( declaration, out bool result ) )
            {
                isExtensionBlockMetadataCache[declaration] = result = IsExtensionBlockMetadataCore( declaration );
            }

            return result;
        }

        /// <summary>
        /// Classifies by declaration kind. A type is tested itself, a member is tested through its
        /// declaring type's definition, and a parameter through its declaring method's type. For
        /// example, a parameter of a method inside a nested type named "&lt;G&gt;$..." yields true.
        /// </summary>
        private bool IsExtensionBlockMetadataCore( MetadataDeclaration declaration )
        {

            switch ( declaration )
            {
                case TypeDefDeclaration typeDef:
                    return IsExtensionBlockType( typeDef );

                case IMember member:
                    // A member declared in an extension block.

                    var declaringType = member.DeclaringType;

                    if ( declaringType != null )
                    {
                        // A declaring type that cannot be resolved to a definition in this model
                        // yields false rather than an exception.
                        var declaringTypeDef = declaringType.GetTypeDefinition();
                        if (declaringTypeDef != null)
                        {
                            return IsExtensionBlockType( declaringTypeDef );
                        }
                    }

                    return false;

                case ParameterDeclaration parameter:
                    // A parameter of a method declared in an extension block.

                    var method = parameter.DeclaringMethod;

                    if ( method != null )
                    {
                        var type = method.DeclaringType;
                        if ( type != null )
                        {
                            return IsExtensionBlockType( type );
                        }
                    }

                    return false;

                // Any other declaration kind is reported as not belonging to an extension block.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Answers from the implementation side: true when the method, resolved to its definition,
        /// is a key of methodToImpl for its declaring class. The maps are null for classes that are
        /// not static or have no extension blocks, which gives false.
        /// </summary>
        public override bool IsExtensionBlockMemberImplementation( MetadataDeclaration declaration )
        {
            if ( declaration is not IMethod method ) return false;
            var methodDef = method.GetMethodDefinition();
            var declaringType = methodDef.DeclaringType;

            var map = GetExtensionMethodDeclarationMaps( declaringType );

            return map.methodToImpl != null && map.methodToImpl.ContainsKey( methodDef );
        }

        /// <summary>
        /// Reverse direction: starts from a method declared inside an extension block and returns
        /// the outer method that implements it. It returns null for non-methods, for declarations
        /// outside blocks, and for members with no pairing.
        /// </summary>
        public override MethodDefDeclaration GetExtensionBlockImplementationFromMetadata( MetadataDeclaration declaration)
        {
            if ( declaration is not IMethod method)
                return null;

            if ( !IsExtensionBlockMetadata( declaration ) )
                return null;

            var methodDef = method.GetMethodDefinition();
            // The member's declaring type is the extension block, and that block's declaring type
            // is the outer class whose maps hold the pairing. This is the same class that
            // IsExtensionBlockMemberImplementation looks up directly.
            var declaringType = methodDef.DeclaringType.DeclaringType;

            var map = GetExtensionMethodDeclarationMaps( declaringType );
            if ( map.implToMethod != null && map.implToMethod.TryGetValue(methodDef, out var result) )
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Returns the pairs (method -> extension block member) and (extension block member -> method) for the
        /// methods of <paramref name="declaringType"/> that implement members of its extension blocks.
        /// Both maps are null if the type is not static or has no extension blocks.
        /// </summary>
        private (Dictionary<MethodDefDeclaration, MethodDefDeclaration> methodToImpl
                , Dictionary<MethodDefDeclaration, MethodDefDeclaration> implToMethod) GetExtensionMethodDeclarationMaps(
            TypeDefDeclaration declaringType )
        {
            // The (null, null) result is cached too, so a class without extension blocks is
            // scanned only once.
            if ( !extensionDeclarationMapCache.TryGetValue( declaringType, out var result ) )
            {
                extensionDeclarationMapCache[declaringType] = result = GetExtensionMethodDeclarationMapsCore( declaringType );
            }

            return result;
        }
        
        /// <summary>
        /// Builds both maps for one class. For each method of the class, for each extension block,
        /// and for each "&lt;M&gt;$" marker type inside the block, it tries an instance match and
        /// then a static match. When both succeed for the same method, the static result overwrites
        /// the instance one in methodToImpl, while implToMethod keeps both entries.
        /// </summary>
        private (Dictionary<MethodDefDeclaration, MethodDefDeclaration>, Dictionary<MethodDefDeclaration, MethodDefDeclaration>)
            GetExtensionMethodDeclarationMapsCore( TypeDefDeclaration declaringType )
        {
            // A C# static class is emitted as abstract and sealed, so only such classes can hold
            // extension blocks. A null type is rejected here as well.
            if ( declaringType == null
                || (declaringType.Attributes & TypeAttributes.Abstract) == 0
                || (declaringType.Attributes & TypeAttributes.Sealed) == 0 )
            {

                return (null, null);
            }

            List<TypeDefDeclaration> extensionBlocks;
            if (!TryGetExtensionBlocks(declaringType, out extensionBlocks))
            {
                return (null, null);
            }


            // If no method matches, both maps are returned empty rather than null. Callers test
            // for null and then do a lookup that simply fails.
            var methodToImpl = new Dictionary<MethodDefDeclaration, MethodDefDeclaration>();
            var implToMethod = new Dictionary<MethodDefDeclaration, MethodDefDeclaration>();
            
            // Iterate over methods on type and methods within types

            foreach ( var method in declaringType.Methods )
            {
                foreach (var extensionBlockType in extensionBlocks)
                {
                    foreach ( var extensionMarkerType in extensionBlockType.Types )
                    {
                        // Only marker types carry the "<Extension>$" receiver method used below;
                        // other nested types of the block are skipped.
                        if (!extensionMarkerType.Name.StartsWith("<M>$"))
                            continue;

                        // Case 1: Instance extension with an implicit receiver
                        // The marker method's Parameter[0] type matches the outer method's Parameter[0] type
                        if (method.Parameters.Count > 0 
                            && method.Parameters[0] is { } receiverParameter 
                            && VerifyReceiverParameter(extensionMarkerType, receiverParameter.ParameterType)
                            && FindInstanceExtension(extensionMarkerType, method) is { } instanceExtension)
                        {
                            methodToImpl[method] = instanceExtension;
                            implToMethod[instanceExtension] = method;
                        }

                        // Case 2: Static extension
                        // The marker method's Parameter count does not include a receiver
                        if (FindStaticExtension(extensionMarkerType, method) is { } staticExtension)
                        {
                            methodToImpl[method] = staticExtension;
                            implToMethod[staticExtension] = method;
                        }
                    }
                }

            }

            return (methodToImpl, implToMethod);

            // Scans the methods of the block that contains the marker. A candidate needs the same
            // name, an ExtensionMarker attribute naming this marker type, exactly one parameter
            // fewer, matching shifted parameters and a matching return type. The first such
            // candidate wins.
            MethodDefDeclaration FindInstanceExtension( TypeDefDeclaration markerType, MethodDefDeclaration methodDef )
            {
                foreach ( var candidate in markerType.DeclaringType.Methods )
                {
                    if ( candidate.Name == methodDef.Name
                        && GetExtensionMarkerName( candidate ) == markerType.Name
                        && methodDef.Parameters.Count == candidate.Parameters.Count + 1
                        && ParametersMatch( candidate, methodDef )
                        && TypesMatchForExtensionBlock( markerType.DeclaringType, candidate.ReturnParameter.ParameterType, methodDef.ReturnParameter.ParameterType ) )
                    {
                        return candidate;
                    }
                }

                return null;
            }

            // Same scan without the receiver offset and without the marker-name test. Any block
            // method with the same name, parameter count, parameter types and return type is
            // accepted; the first one found is returned.
            MethodDefDeclaration FindStaticExtension( TypeDefDeclaration markerType, MethodDefDeclaration methodDef )
            {
                foreach ( var candidate in markerType.DeclaringType.Methods )
                {
                    if ( candidate.Name == methodDef.Name
                        && methodDef.Parameters.Count == candidate.Parameters.Count
                        && StaticExtensionParametersMatch( candidate, methodDef )
                        && TypesMatchForExtensionBlock( markerType.DeclaringType, candidate.ReturnParameter.ParameterType, methodDef.ReturnParameter.ParameterType ) )
                    {
                        return candidate;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// The list is allocated only when the first block is found. With no blocks the method
        /// returns false and the out value is null.
        /// </summary>
        private bool TryGetExtensionBlocks(TypeDefDeclaration declaringType, out List<TypeDefDeclaration> extensionBlocks)
        {
            List<TypeDefDeclaration> result = null;

            foreach ( var nestedType in declaringType.Types )
            {
                if ( IsExtensionBlockType( nestedType ) )
                {
                    (result ??= []).Add( nestedType );
                }
            }

            extensionBlocks = result;

            return extensionBlocks != null;
        }

        /// <summary>
        /// Returns true if <paramref name="typeDef"/> is an extension block
        /// (its name starts with "&lt;G&gt;$" or "&lt;M&gt;$", the two prefixes used by the C# compiler).
        /// </summary>
        public static new bool IsExtensionBlockType( TypeDefDeclaration typeDef )
        {
            // A null type is never an extension block, so unresolved declaring types fall through
            // to false.
            if ( typeDef == null ) return false;
            return typeDef.Name.StartsWith( "<G>$" ) || typeDef.Name.StartsWith( "<M>$" );
        }

        /// <summary>
        /// Returns the first constructor argument of the ExtensionMarker attribute, cast to string.
        /// It returns null when the attribute type was not resolved, the attribute is absent, or it
        /// has no constructor arguments.
        /// </summary>
        private string GetExtensionMarkerName( MetadataDeclaration declaration )
        {
            if (extensionMarkerAttribute == null)
            {
                return null;
            }
            var marker = declaration.CustomAttributes.GetOneByType( (IType) extensionMarkerAttribute );
            if ( marker == null )
            {
                return null;
            }
            if ( marker.ConstructorArguments.Count > 0 )
            {
                return (string)marker.ConstructorArguments[0].Value.Value;
            }

            return null;
        }
        /// <summary>
        /// Compares block parameter i with implementation parameter i + 1. This relies on the
        /// implementation having Count + 1 parameters, which FindInstanceExtension checks before
        /// calling here; the &amp;&amp; chain short-circuits in that order.
        /// </summary>
        private static bool ParametersMatch( MethodDefDeclaration extensionBlockMember, MethodDefDeclaration implementationMethod)
        {
            for ( int i = 0; i < extensionBlockMember.Parameters.Count; i++ )
            {
                // The outer method has a receiver parameter at index 0, hence the offset.
                var markerType = extensionBlockMember.Parameters[i].ParameterType;
                var implType = implementationMethod.Parameters[i + 1] .ParameterType;


                if ( !TypesMatchForExtensionBlock( extensionBlockMember.DeclaringType, markerType, implType ) )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Compares parameters index for index. FindStaticExtension checks that the counts are
        /// equal before calling, so both index ranges are valid.
        /// </summary>
        private static bool StaticExtensionParametersMatch( MethodDefDeclaration extensionBlockMember, MethodDefDeclaration implementationMethod)
        {
            for ( int i = 0; i < extensionBlockMember.Parameters.Count; i++ )
            {
                var markerType = extensionBlockMember.Parameters[i].ParameterType;
                var implType = implementationMethod.Parameters[i].ParameterType;

                if ( !TypesMatchForExtensionBlock( extensionBlockMember.DeclaringType, markerType, implType ) )
                    return false;
            }

            return true;
        }
        
        /// <summary>
        /// Verifies that an extension type's <c>&lt;Extension&gt;$</c> method parameter type matches the
        /// given receiver type of an outer method.
        /// </summary>
        private static bool VerifyReceiverParameter( TypeDefDeclaration extensionMarkerType, ITypeSignature implementationReceiverType )
        {
            // The marker type may hold several "<Extension>$" methods. The receiver matches if any
            // of them has a first parameter type that matches under the block's generic mapping.
            foreach ( var extensionMethod in extensionMarkerType.Methods )
            {
                if (extensionMethod.Name == "<Extension>$" && extensionMethod.Parameters.Count > 0)
                {
                    var extensionReceiverType = extensionMethod.Parameters[0] .ParameterType;
                    if ( TypesMatchForExtensionBlock(
                        extensionMarkerType.DeclaringType,
                        extensionReceiverType,
                        implementationReceiverType ) )
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Compares two type signatures accounting for generic parameters of the extension block.
        /// <para>
        /// A method generic parameter of the implementation method is compared with the corresponding parameter
        /// of the extension block member after subtracting the number of generic parameters of
        /// <paramref name="extensionType"/>. Generic instances are compared argument by argument.
        /// </para>
        /// </summary>
        private static bool TypesMatchForExtensionBlock( INamedType extensionType, ITypeSignature extensionMarkerType, ITypeSignature implementationType )
        {
            // Fast path: identical signatures match without any generic remapping.
            if (extensionMarkerType.Equals(implementationType))
            {
                return true;
            }

            // A generic parameter only matches another generic parameter, and only the marker
            // side's kind decides how ordinals are compared. A generic parameter paired with any
            // other shape, or an unhandled kind, falls through to false.
            if ( extensionMarkerType is GenericParameterTypeSignature extensionMarkerGenericParameter )
            {
                int extensionMarkerOrdinal = extensionMarkerGenericParameter.Ordinal;
                var kind = extensionMarkerGenericParameter.Kind;
                if ( implementationType is GenericParameterTypeSignature implementationGenericParameter )
                {
                    int implementationOrdinal = implementationGenericParameter.Ordinal;

                    switch ( kind )
                    {
                        case GenericParameterKind.Type:
                            // Type parameters of the block are compared by ordinal alone: the
                            // block's !0 pairs with ordinal 0 on the implementation side.
                            return extensionMarkerOrdinal == implementationOrdinal;
                        
                        case GenericParameterKind.Method:
                            // The type or method may introduce a new generic parameter list for the type resulting in
                            // a shift in ordinals between the declared extension marker type and the implementation type.
                            // As a result, we compensate by applying an offset to the ordinals.
                            int offset = ( extensionType as IGenericDefinition)?.GenericParameterCount ?? 0;
                            // The implementation method lists the block's type parameters first.
                            // With a block of one type parameter T, the member's method parameter
                            // U (!!0) appears on the implementation as !!1, so the offset is 1 and
                            // 0 == 1 - 1.
                            return extensionMarkerOrdinal == implementationOrdinal - offset;
                    }
                }
            }
            else if ( extensionMarkerType is GenericTypeInstanceTypeSignature extensionMarkerGenericInstance
                && implementationType is GenericTypeInstanceTypeSignature implGenericInstance)
            {
                // Generic instances need the same generic definition and the same arity, and then
                // every argument must match recursively with the same block. For example, List<T>
                // on the block matches List<!!0> on the implementation.
                if ( !extensionMarkerGenericInstance.GenericDefinition.Equals( implGenericInstance.GenericDefinition ) )
                    return false;

                if ( extensionMarkerGenericInstance.GenericArguments.Count != implGenericInstance.GenericArguments.Count )
                    return false;

                for ( int i = 0; i < extensionMarkerGenericInstance.GenericArguments.Count; i++ )
                {
                    if ( !TypesMatchForExtensionBlock( extensionType,
                        extensionMarkerGenericInstance.GenericArguments[i],
                        implGenericInstance.GenericArguments[i] ) )
                    {
                        return false;
                    }
                }

                return true;
            }

            // Any other pair that is not equal, such as arrays or by-refs built from generic
            // parameters, does not match; only generic parameters and generic instances are
            // compared structurally.
            return false;
        }


        /// <summary>
        /// Dispatches on the detected kind. Iterator info also records whether the state machine
        /// type implements IEnumerable. An unknown kind throws AssertionFailedException.
        /// </summary>
        protected override StateMachineInfo CreateStateMachineInfo( StateMachineKind stateMachineKind, MethodDefDeclaration publicMethod, TypeDefDeclaration stateMachineType )
        {
            switch ( stateMachineKind )
            {
                case StateMachineKind.Iterator:
                    return new CSharpIteratorStateMachineInfo( stateMachineKind, publicMethod, stateMachineType, this.IsIEnumerableType( stateMachineType ) );
                case StateMachineKind.Async:
                    return new CSharpAsyncStateMachineInfo( stateMachineKind, publicMethod, stateMachineType );
                case StateMachineKind.AsyncIterator:
                    return new CSharpAsyncIteratorStateMachineInfo( publicMethod, stateMachineType );
                default:
                    throw new AssertionFailedException( string.Format( CultureInfo.InvariantCulture, "Unknown state machine kind '{0}'.", stateMachineKind ) );
            }
        }

        /// <summary>
        /// Only methods with an iterator return type are inspected. The original IL is read until
        /// the first newobj, and that instruction alone decides the result. The constructed type
        /// must be nested in the method's declaring type and its name must contain "&gt;d__". The
        /// ref argument is assigned only on success. A body with no newobj yields None.
        /// </summary>
        protected override StateMachineKind DetectIteratorStateMachine( MethodDefDeclaration publicMethod, ref TypeDefDeclaration stateMachineTypeDef )
        {
            var isApplicableReturnType = IsIteratorReturnType( publicMethod.ReturnParameter.ParameterType );
            if ( !isApplicableReturnType ) return StateMachineKind.None;

            using ( InstructionReader instructionReader = publicMethod.MethodBody.CreateOriginalInstructionReader() )
            {
                while ( instructionReader.ReadInstruction() )
                {
                    switch ( instructionReader.CurrentInstruction.OpCodeNumber )
                    {
                        case OpCodeNumber.Newobj:
                            // Determine whether the constructed type is nested in the original class.
                            IMethod ctor = instructionReader.CurrentInstruction.MethodOperand;
                            TypeDefDeclaration typeDef = ctor.DeclaringType.GetTypeDefinition();

                            if ( typeDef.DeclaringType == publicMethod.DeclaringType )
                            {
                                if ( typeDef.Name.Contains( ">d__" ) )
                                {
                                    stateMachineTypeDef = typeDef;
                                    return StateMachineKind.Iterator;
                                }
                                else
                                {
                                    return StateMachineKind.None;
                                }
                            }
                            else
                            {
                                return StateMachineKind.None;
                            }
                    }
                }
            }

            return StateMachineKind.None;
        }

        /// <summary>
        /// The name test is done first because it is cheap; then the type must implement the
        /// non-generic IEnumerator. The Assets that hold that type are fetched through the module's
        /// cache.
        /// </summary>
        public override bool IsIteratorStateMachineType( TypeDefDeclaration typeDef )
        {
            // The C# compiler names state machine types with the "<name>d__N" convention.
            if ( !typeDef.Name.Contains( ">d__" ) )
            {
                return false;
            }

            var assets = typeDef.Module.Cache.GetItem( () => new Assets( typeDef.Module ) );
            foreach ( var interfaceImpl in typeDef.InterfaceImplementations )
            {
                if ( interfaceImpl.ImplementedInterface.Equals( assets.NonGenericIEnumeratorType ) )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Name of the field that holds the current state in C# compiler-generated state machines.
        /// </summary>
        protected override string StateMachineStateFieldName => "<>1__state";

        /// <summary>
        /// Reflection variant: property Count maps to the field "&lt;Count&gt;k__BackingField". The
        /// lookup includes instance and static fields but only non-public ones.
        /// </summary>
        public override FieldInfo GetBackingField( PropertyInfo propertyInfo )
        {
            const string backingFieldPrefix = "<";
            const string backingFieldSuffix = ">k__BackingField";

            return propertyInfo.DeclaringType.GetField( backingFieldPrefix + propertyInfo.Name + backingFieldSuffix, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static );
        }

        /// <summary>
        /// Code-model variant of the same naming. A field found with that name but declared public
        /// is rejected, and null is returned.
        /// </summary>
        public override FieldDefDeclaration GetBackingField( PropertyDeclaration property )
        {
            var fieldSignature = property.DeclaringType.FindField("<" + property.Name + backingFieldSuffix);

            // Only non-public fields are considered backing fields.
            // Public fields with this naming convention are not backing fields.
            if (fieldSignature?.Field is { } anyField && !anyField.IsPublic())
            {
                return fieldSignature.Field;
            }
            
            return null;
        }

        /// <summary>
        /// Inverse of the backing-field naming. For "&lt;Count&gt;k__BackingField", with a length
        /// of 22, Substring(1, 22 - 1 - 16) returns "Count". Null or a non-matching name returns
        /// null, and "&lt;&gt;k__BackingField" returns an empty string.
        /// </summary>
        public override string GetAutomaticPropertyName( string fieldName )
        {
            const string backingFieldPrefix = "<";
            const string backingFieldSuffix = ">k__BackingField";

            if ( fieldName != null && fieldName.StartsWith( backingFieldPrefix, StringComparison.Ordinal ) &&
                fieldName.EndsWith( backingFieldSuffix, StringComparison.Ordinal ) )
            {
                return fieldName.Substring( backingFieldPrefix.Length, fieldName.Length - backingFieldPrefix.Length - backingFieldSuffix.Length );
            }

            return null;
        }

        /// <summary>
        /// The pattern is not anchored, so it matches anywhere in the name. "&lt;Main&gt;b__0_0"
        /// matches on "&lt;Main&gt;b__0".
        /// </summary>
        public override bool IsAnonymousMethodName( string methodName )
        {
            return anonymousMethodRegex.IsMatch( methodName );
        }

        /// <summary>
        /// Group 1 captures everything after "g__" up to the end. "&lt;Main&gt;g__Helper|0_0"
        /// therefore yields "Helper|0_0", not only "Helper". Names that do not match yield null.
        /// </summary>
        public override string ParseLocalFunctionName( string methodName )
        {
            var match = localFunctionRegex.Match( methodName );

            if ( match.Success )
            {
                return match.Groups[1].Value;
            }

            return null;
        }

        /// <summary>
        /// A ref parameter carrying IsReadOnlyAttribute is reported as In; every other kind from
        /// the base class passes through unchanged.
        /// </summary>
        protected override ParameterKind GetParameterKindImpl(ParameterDeclaration parameter)
        {
            var result = base.GetParameterKindImpl( parameter );

            if ( result == ParameterKind.Ref && parameter.CustomAttributes.GetOneByType( "System.Runtime.CompilerServices.IsReadOnlyAttribute" ) != null )
                return ParameterKind.In;

            return result;
        }

        /// <summary>
        /// Compiled once and shared by the instance methods and the static helpers below.
        /// </summary>
        private static readonly Regex anonymousMethodRegex = new Regex(@"<[^>]+>b__[0-9A-Fa-f]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        static readonly Regex localFunctionRegex = new Regex(@"<[^>]+>g__(.+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Key for the per-type memo used by IsByRefLikeType; the tag holds a bool? so that "not
        /// computed" can be told apart from false.
        /// </summary>
        static readonly TagId isByRefLikeTagId = TagId.Register("CF1B5BAA-37D6-4BFE-B467-DA38F06C3A31");

        /// <summary>
        /// Only types known to be value types can be by-ref-like; a null or false result from
        /// IsValueTypeSafe skips the attribute lookup. The attribute is read from the definition,
        /// or from the type itself when it has none. False results are cached as well.
        /// </summary>
        public override bool IsByRefLikeType( INamedType type )
        {
            var cachedTag = type.GetTag<bool?>( isByRefLikeTagId );

            if ( cachedTag.HasValue )
                return cachedTag.Value;

            bool result = false;

            if (type.IsValueTypeSafe() == true)
            {
                INamedType typeDef = type.GetTypeDefinition() ?? type;

                result = ((IMetadataDeclaration) typeDef).CustomAttributes.GetOneByType( "System.Runtime.CompilerServices.IsByRefLikeAttribute" ) != null;
            }

            type.SetTag<bool?>( isByRefLikeTagId, result );

            return result;
        }

        /// <summary>
        /// Static counterpart of IsAnonymousMethodName for callers that have no adapter instance;
        /// it uses the same regular expression.
        /// </summary>
        public static bool IsAnonymousMethod( string methodName )
        {
            return anonymousMethodRegex.IsMatch( methodName );
        }

        /// <summary>
        /// Tests only whether the local-function pattern matches, without extracting the name as
        /// ParseLocalFunctionName does.
        /// </summary>
        public static bool IsLocalFunction( string methodName )
        {
            return localFunctionRegex.IsMatch( methodName );
        }
    }
}
