/*
 * Compiler adapter that applies Visual Basic naming patterns to generated code. Automatic
 * properties map to backing fields through an underscore prefix, lambdas are recognized by a
 * _Lambda prefix, and the state field of a state machine is named $State. An iterator is found
 * through the IteratorStateMachineAttribute on its public method, which names the state machine
 * type. CreateStateMachineInfo then wraps that type in an iterator or async info object. Local
 * functions and extension blocks are never recognized: their queries return null or false.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Compilers
{
    internal class VisualBasicCompilerAdapter : BaseCompilerAdapter
    {
        public VisualBasicCompilerAdapter( ModuleDeclaration module )
            : base( module )
        {
        }

        protected override StateMachineInfo CreateStateMachineInfo( StateMachineKind stateMachineKind, MethodDefDeclaration publicMethod, TypeDefDeclaration stateMachineType )
        {
            // Only iterator and async kinds are supported. For an iterator, the info object is
            // also told whether the state machine type is an IEnumerable.
            switch ( stateMachineKind )
            {
                case StateMachineKind.Iterator:
                    return new VisualBasicIteratorStateMachineInfo( stateMachineKind, publicMethod, stateMachineType, this.IsIEnumerableType( stateMachineType ) );

                case StateMachineKind.AsyncMethod:
                    return new VisualBasicAsyncStateMachineInfo( stateMachineKind, publicMethod, stateMachineType );

                default:
                    // Any other kind is treated as an internal inconsistency and throws
                    // AssertionFailedException, with the kind formatted using the invariant
                    // culture.
                    throw new AssertionFailedException( string.Format( CultureInfo.InvariantCulture,
                                                                       "Unknown state machine kind '{0}'.", stateMachineKind ) );
            }
        }

        /// <summary>
        /// Scans the public method's custom attributes in order and stops at the first
        /// IteratorStateMachineAttribute.
        /// </summary>
        protected override StateMachineKind DetectIteratorStateMachine( MethodDefDeclaration publicMethod, ref TypeDefDeclaration stateMachineTypeDef )
        {
            foreach ( CustomAttributeDeclaration custom in publicMethod.CustomAttributes )
            {
                // Matches on the full name of the attribute constructor's declaring type, using
                // ordinal comparison.
                if ( custom.Constructor.DeclaringType.Name.Equals( "System.Runtime.CompilerServices.IteratorStateMachineAttribute", StringComparison.Ordinal ) )
                {
                    // The attribute's first constructor argument holds the state machine type. The
                    // cast assumes the argument is an ITypeSignature.
                    ITypeSignature stateMachineType = (ITypeSignature) custom.ConstructorArguments[0].Value.Value!;
                    // Passes the resolved definition back through the ref parameter, so the caller
                    // learns both the kind and the type.
                    stateMachineTypeDef = stateMachineType.GetTypeDefinition();
                    return StateMachineKind.Iterator;
                }
            }

            // When no attribute is found, stateMachineTypeDef keeps the value the caller passed
            // in.
            return StateMachineKind.None;
        }

        public override bool IsIteratorStateMachineType( TypeDefDeclaration typeDef )
        {
            // VB.NET's iterator blocks and query iterators share a lot of characteristics with
            // AS#' automatic iterator methods and LINQ iterators, so we can not simply check for
            // the IEnumerable interface here.

            // As a first requirement all VB.NET state machines should have a name that corresponds
            // to the VB.NET names that are formed by (+2+ being the nesting level):
            // <original-type-name>+VB$StateMachine_<seqNo>_<original-method-name>
            // e.g. "C+VB$StateMachine_2_I"
            if ( !typeDef.Name.Contains( "VB$StateMachine" ) )
            {
                return false;
            }

            // Assets is fetched through the module's Cache, with a factory that builds an Assets
            // object for this module.
            Assets assets = typeDef.Module.Cache.GetItem( () => new Assets( typeDef.Module ) );

            // A type is accepted only if one of its directly declared interface implementations
            // equals the non-generic IEnumerator type. Otherwise the result is false, even when
            // the name matched.
            foreach ( InterfaceImplementationDeclaration implementations in typeDef.InterfaceImplementations )
            {
                if ( implementations.ImplementedInterface.Equals( assets.NonGenericIEnumeratorType ) )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Name of the field that holds the current state of a Visual Basic state machine.
        /// </summary>
        protected override string StateMachineStateFieldName => "$State";

        public override FieldInfo GetBackingField( PropertyInfo propertyInfo )
        {
            // Looks for "_" plus the property name, static or instance, among non-public fields
            // only. For example, property Count looks up field _Count, and a public _Count is not
            // found because BindingFlags.Public is absent.
            return propertyInfo.DeclaringType.GetField( backingFieldPrefix + propertyInfo.Name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static );
        }

        public override FieldDefDeclaration GetBackingField( PropertyDeclaration property )
        {
            GenericFieldReference field = property.DeclaringType.FindField( backingFieldPrefix + property.Name );
            // Returns the field only when the lookup found one and it is not public. Trace: no
            // field gives null ?? true, which is true, negated to false, so the result is null. A
            // public field gives !true, which is false, so the result is null. A private field
            // gives !false, so the field is returned.
            if ( !(field?.Field?.IsPublic() ?? true ) )
            {
                return field.Field;
            }

            return null;
        }

        /// <summary>
        /// Prefix shared by both GetBackingField overloads and GetAutomaticPropertyName, so all
        /// three stay consistent.
        /// </summary>
        private const string backingFieldPrefix = "_";

        public override string GetAutomaticPropertyName( string fieldName )
        {
            // Strips the prefix with ordinal comparison. For example, "_Count" gives "Count",
            // "Count" gives null, and null gives null.
            if ( fieldName != null && fieldName.StartsWith( backingFieldPrefix, StringComparison.Ordinal ) )
            {
                return fieldName.Substring( backingFieldPrefix.Length );
            }
            else
            {
                return null;
            }
        }

        public override bool IsAnonymousMethodName( string methodName )
        {
            // Uses an ordinal prefix test, so "_Lambda$__1" matches and "Lambda" does not.
            return methodName.StartsWith( "_Lambda", StringComparison.Ordinal );
        }

        [SuppressMessage( "Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope" )]
        public override string ParseLocalFunctionName( string methodName )
        {
            // Visual Basic has no local functions to parse, so the result is always null.
            return null;
        }

        public override bool IsExtensionBlockMetadata( MetadataDeclaration declaration )
        {
            // VB.NET does not implement extension blocks.
            return false;
        }

        public override bool IsExtensionBlockMemberImplementation( MetadataDeclaration declaration )
        {
            // VB.NET does not implement extension blocks.
            return false;
        }

        public override MethodDefDeclaration GetExtensionBlockImplementationFromMetadata( MetadataDeclaration declaration )
        {
            // VB.NET does not implement extension blocks.
            return null;
        }
    }
}
