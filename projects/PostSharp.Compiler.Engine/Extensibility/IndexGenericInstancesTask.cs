/*
 * Indexes, for each type, field or method definition of a module, the references that name it
 * through a generic instance. The index is built lazily per module by scanning the module's type
 * specifications for generic instances of local types, with their field and method references and
 * those references' method specifications. It then walks every type, including nested ones, for
 * method specifications made directly on method definitions. Lookups and later additions share one
 * dictionary under a lock, and lookups return copies.
 */
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// The task that gives <see cref="IIndexGenericInstancesService"/>. The index of a module is kept in the module's
    /// cache: it is built from the module's references when first asked for, and the references that the weaver adds
    /// later join it through <see cref="AddReference"/>.
    /// </summary>
    public sealed class IndexGenericInstancesTask : Task, IIndexGenericInstancesService
    {
        public IEnumerable<MetadataDeclaration> GetGenericInstances( MetadataDeclaration definition )
        {
            // A null definition, or one with no module, has no index to look in and gives an empty
            // array.
            if ( definition?.Module == null )
                return new MetadataDeclaration[0];

            // The first call for a module builds its whole index.
            return GetIndex( definition.Module ).GetInstances( definition );
        }

        /// <summary>
        /// Adds to the index a reference that names a definition in a generic instance.
        /// </summary>
        public static void AddReference( MetadataDeclaration definition, MetadataDeclaration reference )
        {
            // Without a module or a reference there is nothing to file, so the call does nothing.
            if ( definition?.Module == null || reference == null )
                return;

            GetIndex( definition.Module ).Add( definition, reference );
        }

        /// <summary>
        /// The index is kept in the module's own cache, so it belongs to the module rather than to
        /// a task instance.
        /// </summary>
        private static GenericInstanceIndex GetIndex( ModuleDeclaration module ) => module.Cache.GetModuleItem( m => new GenericInstanceIndex( m ) );

        private sealed class GenericInstanceIndex
        {
            /// <summary>
            /// Maps a definition to its instance references, kept in insertion order and without
            /// duplicates.
            /// </summary>
            private readonly Dictionary<MetadataDeclaration, List<MetadataDeclaration>> instances = new Dictionary<MetadataDeclaration, List<MetadataDeclaration>>();

            public GenericInstanceIndex( ModuleDeclaration module )
            {
                foreach ( TypeSpecDeclaration typeSpec in module.TypeSpecs )
                {
                    // Only type specifications whose signature is a generic instance, such as
                    // List<int>, are of interest.
                    if ( typeSpec.Signature == null || typeSpec.Signature.TypeSignatureElementKind != TypeSignatureElementKind.GenericInstance )
                        continue;

                    // DontThrowException makes an unresolvable signature give null, which is
                    // skipped instead of stopping the scan.
                    TypeDefDeclaration typeDef = typeSpec.Signature.GetTypeDefinition( BindingOptions.DontThrowException );
                    // Instances of types defined in other modules are left out, since the index
                    // serves this module's definitions only.
                    if ( typeDef == null || typeDef.Module != module )
                        continue;

                    this.Add( typeDef, typeSpec );

                    // A field reference that does not resolve gives null, which Add ignores.
                    foreach ( FieldRefDeclaration fieldRef in typeSpec.FieldRefs )
                        this.Add( fieldRef.GetFieldDefinition( BindingOptions.DontThrowException ), fieldRef );

                    foreach ( MethodRefDeclaration methodRef in typeSpec.MethodRefs )
                    {
                        MethodDefDeclaration methodDef = methodRef.GetMethodDefinition( BindingOptions.DontThrowException );
                        this.Add( methodDef, methodRef );

                        // A generic method called on a generic instance, as in
                        // Foo<int>.Bar<string>, is filed under the same method definition as its
                        // method reference.
                        foreach ( MethodSpecDeclaration methodSpec in methodRef.MethodSpecs )
                            this.Add( methodDef, methodSpec );
                    }
                }

                // The second pass catches method specifications whose parent is the method
                // definition itself, which the type-spec scan never sees.
                foreach ( TypeDefDeclaration type in module.Types )
                    this.AddMethodSpecs( type );
            }

            private void AddMethodSpecs( TypeDefDeclaration type )
            {
                foreach ( MethodDefDeclaration method in type.Methods )
                {
                    foreach ( MethodSpecDeclaration methodSpec in method.MethodSpecs )
                        this.Add( method, methodSpec );
                }

                // Nested types are walked recursively, so methods of types at any depth are
                // covered.
                foreach ( TypeDefDeclaration nestedType in type.Types )
                    this.AddMethodSpecs( nestedType );
            }

            public void Add( MetadataDeclaration definition, MetadataDeclaration reference )
            {
                if ( definition == null )
                    return;

                // The lock serializes additions against reads, because AddReference may add
                // entries after the index was built.
                lock ( this.instances )
                {
                    if ( !this.instances.TryGetValue( definition, out List<MetadataDeclaration> list ) )
                    {
                        list = new List<MetadataDeclaration>();
                        this.instances.Add( definition, list );
                    }

                    // Contains keeps a reference from being listed twice when it is added again,
                    // at the cost of a linear scan.
                    if ( !list.Contains( reference ) )
                        list.Add( reference );
                }
            }

            public IEnumerable<MetadataDeclaration> GetInstances( MetadataDeclaration definition )
            {
                lock ( this.instances )
                {
                    // A copy is returned, so callers can enumerate outside the lock while
                    // references are still being added.
                    return this.instances.TryGetValue( definition, out List<MetadataDeclaration> list ) ? list.ToArray() : new MetadataDeclaration[0];
                }
            }
        }
    }
}
