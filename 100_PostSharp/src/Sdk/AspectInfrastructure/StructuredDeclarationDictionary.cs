/*
 * Stores transformation values of type T keyed by metadata declarations, and visits those
 * declarations in a structured order. Keys from the module given to the constructor go into a
 * multi-dictionary, and the outermost type enclosing each such key is recorded so the traversal
 * can find it. Keys from other modules go into an ExternalCollection that buckets them by token
 * type. Visit walks the external keys first, in sortedTokenTypes order, then the current module,
 * its manifest and the recorded types. A visitor returning false stops the whole walk, and Visit
 * then returns false. Count is kept equal to the number of stored pairs across both stores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// Dictionary of CLI metadata declarations that recursively enumerates child metadata declarations.
    /// </summary>
    /// <remarks>
    /// This dictionary is implemented in a specific way in order to optimize performance.
    /// </remarks>
    public class StructuredDeclarationDictionary<T>
    {
        // Order in which external declarations are visited, by token type (see the Visit method).
        private static readonly TokenType[] sortedTokenTypes = new[] {
                                                            TokenType.Assembly,
                                                            TokenType.Module,
                                                            TokenType.AssemblyRef,
                                                            TokenType.ModuleRef,
                                                            TokenType.TypeRef,
                                                            TokenType.TypeDef,
                                                            TokenType.InterfaceImpl,
                                                            TokenType.Event,
                                                            TokenType.Property,
                                                            TokenType.MethodSemantic,
                                                            TokenType.FieldDef,
                                                            TokenType.MethodDef,
                                                            TokenType.MemberRef,
                                                            TokenType.CustomAttribute,
                                                            TokenType.Permission,
                                                            TokenType.MethodImpl,
                                                            TokenType.File,
                                                            TokenType.ExportedType,
                                                            TokenType.ManifestResource,
                                                            TokenType.GenericParam,
                                                            TokenType.GenericParamConstraint
                                                        };
        /// <summary>
        /// Decides where each key is routed: keys whose Module equals this one are handled as
        /// internal, all others as external.
        /// </summary>
        private readonly ModuleDeclaration currentModule;

        // Dictionary mapping internal declarations (tokens in the current module) to transformations.
        private readonly MultiDictionary<IMetadataDeclaration, T> currentModuleTransformations = new MultiDictionary<IMetadataDeclaration, T>();

        // Set of types on the top-level of the declaration tree (enclosing type) of declarations in the current module.
        private readonly Set<TypeDefDeclaration> markedTypes = new Set<TypeDefDeclaration>();

        // Dictionary for external declarations.
        private readonly ExternalCollection externalCollection = new ExternalCollection();

        public StructuredDeclarationDictionary( ModuleDeclaration module )
        {
            this.currentModule = module;
        }

        /// <summary>
        /// Total number of key/value pairs across both stores; adding the same pair twice counts
        /// twice.
        /// </summary>
        public int Count { get; private set; }

        /// <summary>
        /// Returns true to mean "continue". The visitor is called only when the declaration has at
        /// least one entry in the store matching its module, and its false result is passed back to
        /// stop the walk.
        /// </summary>
        private bool VisitDeclaration( IMetadataDeclaration targetElement, Func<IMetadataDeclaration, bool> visitor )
        {
            // null elements are ignored.
            if ( targetElement == null )
                return true;

            // The same module test as Add and GetItems, so a lookup consults the store the key was
            // put into.
            if ( targetElement.Module == this.currentModule )
            {
                // Skip element if it is not targeted by a transformation in the current module.
                if ( !this.currentModuleTransformations.ContainsKey( targetElement ) )
                    return true;
            }
            else
            {
                // Skip element if it is not targeted by a transformation in an external module.
                if ( !this.externalCollection.ContainsKey( targetElement ) )
                    return true;
            }

            // Visit item.
            if ( !visitor( targetElement ) )
                return false;

            return true;
        }

        /// <summary>
        /// Depth-first walk of one type. Same-module base types and implemented interfaces are
        /// visited before the type itself, so their entries come before those of derived types.
        /// Then come the type, its properties, events and fields, each method with its parameters,
        /// return parameter and generic parameters, and finally nested types.
        /// </summary>
        private bool VisitType( TypeDefDeclaration type, Func<IMetadataDeclaration, bool> visitor, Set<IMetadataDeclaration> visitedElements )
        {
            // visitedElements is shared across all recursive calls of one Visit, so a type reached
            // both as a base and as a marked type is walked only once.
            if ( !visitedElements.AddIfAbsent( type ) )
                return true;

            if ( type.BaseType != null )
            {
                // Base types defined in another module are not walked here, because their keys
                // live in the external collection and were already visited.
                TypeDefDeclaration baseTypeDef = type.BaseType.GetTypeDefinition();
                if ( baseTypeDef.Module == type.Module )
                {
                    if ( !this.VisitType( baseTypeDef, visitor, visitedElements ) )
                        return false;
                }
            }

            foreach ( InterfaceImplementationDeclaration interfaceDeclaration in type.InterfaceImplementations )
            {
                TypeDefDeclaration interfaceTypeDef = interfaceDeclaration.ImplementedInterface.GetTypeDefinition();
                if ( interfaceTypeDef.Module == type.Module )
                {
                    if ( !this.VisitType( interfaceTypeDef, visitor, visitedElements ) )
                        return false;
                }
            }

            if ( !this.VisitDeclaration( type, visitor ) )
                return false;

            foreach ( PropertyDeclaration property in type.Properties.ToArray() )
            {
                if ( !this.VisitDeclaration( property, visitor ) )
                    return false;
            }


            foreach ( EventDeclaration @event in type.Events.ToArray() )
            {
                if ( !this.VisitDeclaration( @event, visitor ) )
                    return false;
            }


            foreach ( FieldDefDeclaration field in type.Fields.ToArray() )
            {
                if ( !this.VisitDeclaration( field, visitor ) )
                    return false;
            }


            foreach ( MethodDefDeclaration method in type.Methods.ToArray() )
            {
                if ( !this.VisitDeclaration( method, visitor ) )
                    return false;

                foreach ( ParameterDeclaration parameter in method.Parameters.ToArray() )
                {
                    if ( !this.VisitDeclaration( parameter, visitor ) )
                        return false;
                }

                // The return parameter may be null; VisitDeclaration treats null as nothing to
                // visit and continues.
                if ( !this.VisitDeclaration( method.ReturnParameter, visitor ) )
                    return false;


                foreach ( GenericParameterDeclaration genericParameter in method.GenericParameters.ToArray() )
                {
                    if ( !this.VisitDeclaration( genericParameter, visitor ) )
                        return false;
                }
            }
            // Nested types recurse with the same visited set, so markedTypes only needs the
            // outermost enclosing types.
            foreach ( TypeDefDeclaration nestedType in type.Types.ToArray() )
            {
                if ( !this.VisitType( nestedType, visitor, visitedElements ) )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Routes by module like Add. For an external key whose token type has no bucket yet, the
        /// result is an empty enumerator rather than null.
        /// </summary>
        internal IEnumerator<T> GetItemsEnumerator( IMetadataDeclaration targetElement )
        {
            if ( targetElement.Module == this.currentModule )
                return this.currentModuleTransformations.GetEnumeratorByKey( targetElement );
            else
                return this.externalCollection.GetItemsEnumerator( targetElement );
        }

        /// <summary>
        /// Unlike GetItemsEnumerator, an external key whose token type has no bucket yields null,
        /// so callers must handle null as well as any result of GetArrayByKey.
        /// </summary>
        internal T[] GetItems( IMetadataDeclaration targetElement )
        {
            if ( targetElement.Module == this.currentModule )
                return this.currentModuleTransformations.GetArrayByKey( targetElement );
            else
                return this.externalCollection.GetItems( targetElement );
        }

        /// <summary>
        /// Calls the pair visitor once per value stored for the declaration, in enumerator order,
        /// stopping at the first false.
        /// </summary>
        private bool VisitsItemsOfDeclaration( IMetadataDeclaration declaration, Func<IMetadataDeclaration, T, bool> visitor )
        {
            IEnumerator<T> enumerator = this.GetItemsEnumerator( declaration );
            while ( enumerator.MoveNext() )
            {
                if ( !visitor( declaration, enumerator.Current ) )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Adapts a visitor of (declaration, value) pairs onto the declaration walk, so each value
        /// of each visited declaration is passed on in the same structured order.
        /// </summary>
        internal bool Visit( Func<IMetadataDeclaration, T, bool> visitor )
        {
            return this.Visit( declaration => this.VisitsItemsOfDeclaration( declaration, visitor ) );
        }

        /// <summary>
        /// External declarations are visited first, then the module, then its assembly manifest,
        /// then each marked top-level type with its members and nested types.
        /// </summary>
        internal bool Visit( Func<IMetadataDeclaration, bool> visitor )
        {
            if ( !this.externalCollection.Visit( visitor ) )
                return false;

            // Capacity is sized from the number of distinct current-module keys.
            Set<IMetadataDeclaration> visitedElements = new Set<IMetadataDeclaration>( this.currentModuleTransformations.Keys.Count );

            // Visit module.
            if ( !this.VisitDeclaration( this.currentModule, visitor ) )
                return false;

            // Visit manifest.
            if ( !this.VisitDeclaration( this.currentModule.AssemblyManifest, visitor ) )
                return false;

            // Visit types.
            foreach ( var markedType in this.markedTypes.ToArray() )
            {
                // Each marked type is the outermost enclosing type of at least one added key, so
                // walking it reaches that key.
                if ( !this.VisitType( markedType, visitor, visitedElements ) )
                    return false;
            }

            return true;
        }

        /// <summary>
        /// For a current-module key, climbs from its ParentType through DeclaringType to the
        /// outermost type and marks it. Example: for a field of Outer.Inner, ParentType is Inner,
        /// its DeclaringType is Outer, and Outer has none, so Outer is marked. Count rises by one
        /// per call, even for a duplicate pair.
        /// </summary>
        public void Add( IMetadataDeclaration key, T value )
        {
            if ( key.Module == this.currentModule )
            {
                TypeDefDeclaration type = key.ParentType as TypeDefDeclaration;
                if ( type != null )
                {
                    while ( type.DeclaringType != null )
                    {
                        type = type.DeclaringType;
                    }

                    this.markedTypes.AddIfAbsent( type );
                }

                this.currentModuleTransformations.Add( key, value );
            }
            else
            {
                this.externalCollection.Add( key, value );
            }


            this.Count++;
        }

        /// <summary>
        /// Removes every value stored under the key. markedTypes is left unchanged, so Visit may
        /// still walk a type whose keys are gone; VisitDeclaration then skips them because they
        /// have no entries.
        /// </summary>
        public void Remove( IMetadataDeclaration key )
        {
            if ( key.Module == this.currentModule )
            {
                int currentCount = this.currentModuleTransformations.Count;
                this.currentModuleTransformations.RemoveAll( key );
                // Count drops by the number of pairs actually removed. Example: 5 stored pairs, 2
                // of them under this key, leave 3, so Count is reduced by 5 - 3 = 2.
                this.Count -= currentCount - this.currentModuleTransformations.Count;
            }
            else
            {
                int currentCount = this.externalCollection.Count;
                this.externalCollection.Remove( key );
                this.Count -= currentCount - this.externalCollection.Count;
            }
        }


        /// <summary>
        /// Groups external keys by token type so they can be enumerated in the fixed order of
        /// sortedTokenTypes.
        /// </summary>
        private sealed class ExternalCollection
        {
            // Dictionary mapping external declarations (tokens in other modules) to transformations,
            // with one key per type of metadata token.
            private readonly Dictionary<TokenType, MultiDictionary<IMetadataDeclaration, T>> dictionary
                = new Dictionary<TokenType, MultiDictionary<IMetadataDeclaration, T>>();

            public ExternalCollection()
            {
            }

            /// <summary>
            /// Number of pairs stored across all buckets, maintained by Add and Remove.
            /// </summary>
            public int Count { get; private set; }

            /// <summary>
            /// Buckets are visited in sortedTokenTypes order. A bucket whose token type is not in
            /// that array is never visited.
            /// </summary>
            public bool Visit( Func<IMetadataDeclaration, bool> visitor )
            {
                foreach ( TokenType tokenType in sortedTokenTypes )
                {
                    MultiDictionary<IMetadataDeclaration, T> items;
                    if ( this.dictionary.TryGetValue( tokenType, out items ) )
                    {
                        foreach ( IMetadataDeclaration declaration in items.Keys )
                        {
                            if ( !visitor( declaration ) )
                                return false;
                        }
                    }
                }

                return true;
            }

            public T[] GetItems( IMetadataDeclaration targetElement )
            {
                // The bucket is selected by the key's token type, the same way Add chose it.
                TokenType tokenType = targetElement.GetTokenType();
                MultiDictionary<IMetadataDeclaration, T> items;

                if ( this.dictionary.TryGetValue( tokenType, out items ) )
                {
                    return items.GetArrayByKey( targetElement );
                }
                else
                {
                    return null;
                }
            }

            public IEnumerator<T> GetItemsEnumerator( IMetadataDeclaration targetElement )
            {
                TokenType tokenType = targetElement.GetTokenType();
                MultiDictionary<IMetadataDeclaration, T> items;

                if ( this.dictionary.TryGetValue( tokenType, out items ) )
                {
                    return items.GetEnumeratorByKey( targetElement );
                }
                else
                {
                    return EmptyEnumerator<T>.GetInstance();
                }
            }

            public void Add( IMetadataDeclaration targetElement, T transformation )
            {
                this.Add( new KeyValuePair<IMetadataDeclaration, T>( targetElement, transformation ) );
            }

            private void Add( KeyValuePair<IMetadataDeclaration, T> item )
            {
                TokenType tokenType = item.Key.GetTokenType();
                MultiDictionary<IMetadataDeclaration, T> items;

                // Buckets are created on the first key of a token type and are not removed when
                // they become empty.
                if ( !this.dictionary.TryGetValue( tokenType, out items ) )
                {
                    items = new MultiDictionary<IMetadataDeclaration, T>();
                    this.dictionary.Add( tokenType, items );
                }

                items.Add( item );
                this.Count++;
            }

            /// <summary>
            /// A missing bucket or missing key is a no-op. The key's count is read before RemoveAll
            /// so that Count can be reduced by exactly the number of values removed.
            /// </summary>
            internal void Remove( IMetadataDeclaration targetElement )
            {
                MultiDictionary<IMetadataDeclaration, T> items;

                if ( !this.dictionary.TryGetValue( targetElement.GetTokenType(), out items ) )
                    return;

                int count = items.GetCountByKey( targetElement );
                if ( count > 0 )
                {
                    this.Count -= count;
                    items.RemoveAll( targetElement );
                }
            }

            /// <summary>
            /// True only when the key has been added to the bucket for its token type.
            /// </summary>
            internal bool ContainsKey( IMetadataDeclaration targetElement )
            {
                MultiDictionary<IMetadataDeclaration, T> items;

                if ( !this.dictionary.TryGetValue( targetElement.GetTokenType(), out items ) )
                    return false;

                return items.ContainsKey( targetElement );
            }
        }
    }
}
