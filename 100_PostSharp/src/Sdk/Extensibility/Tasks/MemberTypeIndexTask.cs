/*
 * Indexes the module's type references by the member they type. Initialize visits every type
 * reference in the module once. It records those used for field/property, parameter or result
 * assignability and for return-type covariance, each as a MemberTypeInfo keyed by its type
 * signature. GetMembersOfTypeElement lazily builds a second index keyed by every named type found
 * inside those signatures. The reflection-facing GetMembersOfType chooses an index according to
 * the Inherited option and converts the hits to MemberTypeCodeReference objects.
 */
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Collections;
using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    internal sealed class MemberTypeIndexTask : Service, IMemberTypeIndexReflectionService, IIndexMemberTypesService
    {
        /// <summary>
        /// TypeComparer is the key comparer, so signatures that it judges equal share one list.
        /// 1024 is only the initial capacity.
        /// </summary>
        private readonly MultiDictionary<ITypeSignature, MemberTypeInfo> referencesByTypeSignature =
            new MultiDictionary<ITypeSignature, MemberTypeInfo>( 1024, TypeComparer.GetInstance() );

        /// <summary>
        /// Stays null until the first GetMembersOfTypeElement call. It is then built from the
        /// contents of referencesByTypeSignature at that time.
        /// </summary>
        private MultiDictionary<INamedType, MemberTypeInfo> referencesByTypeElement;
        private bool initialized;

        protected override void Initialize()
        {
            // The flag keeps repeated Initialize calls from visiting the module again and adding
            // duplicate entries.
            if (!this.initialized)
            {
                ModuleDeclaration module = this.Project.Module;
                module.VisitTypeReferences( this.VisitTypeReference );
                this.initialized = true;
            }
        }

        public IEnumerable<MemberTypeInfo> GetMembersOfType( ITypeSignature type )
        {
            return this.referencesByTypeSignature[type];
        }

        public IEnumerable<MemberTypeInfo> GetMembersOfTypeElement( INamedType type )
        {
            if (this.referencesByTypeElement == null)
            {
                // Initialize referencesByTypeElement.
                this.referencesByTypeElement = new MultiDictionary<INamedType, MemberTypeInfo>(0,TypeComparer.GetInstance());
                Set<INamedType> namedTypes =
                    new Set<INamedType>(0, TypeComparer.GetInstance());
                // Each signature key is spread over every INamedType reached while visiting it.
                // For example, if visiting a key reaches types X and Y, all members typed by that
                // key are listed under both X and Y.
                foreach (ITypeSignature key in this.referencesByTypeSignature.Keys)
                {
                    // The set is reused and cleared for each key. AddIfAbsent keeps a type that
                    // occurs twice in one signature from listing the same members twice.
                    namedTypes.Clear();
                    key.Visit( null, delegate( IVisitable<ITypeSignature> owner, string role, ITypeSignature item )
                                         {
                                             INamedType namedType = item as INamedType;
                                             if (namedType != null)
                                                 namedTypes.AddIfAbsent( namedType );
                                         } );

                    // The members of this key are fetched once and added under each named type
                    // found in it.
                    MemberTypeInfo[] referencesToKey = this.referencesByTypeSignature.GetArrayByKey( key );
                    foreach ( var namedType in namedTypes )
                    {
                        this.referencesByTypeElement.AddRange( namedType, referencesToKey );
                    }
                }
            }

            return this.referencesByTypeElement[type];
        }

        bool VisitTypeReference( MetadataDeclaration parent, TypeReferenceRole role, ITypeSignature type )
        {
            // Only these four roles are recorded. Every other role is skipped, but the method
            // still returns true.
            switch (role)
            {
                case TypeReferenceRole.FieldOrPropertyAssignability:
                case TypeReferenceRole.ParameterAssignability:
                case TypeReferenceRole.ResultAssignability:
                case TypeReferenceRole.ReturnTypeCovariance:
                    this.referencesByTypeSignature.Add(type, new MemberTypeInfo(parent, type));
                    break;
            }
            return true;
        }

        MemberTypeCodeReference[] IMemberTypeIndexReflectionService.GetMembersOfType( Type type, ReflectionSearchOptions options )
        {
            // Inherited is the only accepted flag; any other bit throws.
            if ( ( options & ~ReflectionSearchOptions.Inherited ) != 0 )
                throw new ArgumentOutOfRangeException( "options" );

            ITypeSignature typeSignature = this.Project.Module.FindType( type );

            IEnumerable<MemberTypeInfo> members;

            // With Inherited, the query goes through the named-type index, so members typed by
            // signatures that contain the type also match. Without it, only an exact signature
            // match counts.
            if ( (options & ReflectionSearchOptions.Inherited) != 0 )
            {
                INamedType namedType = typeSignature.GetTypeDefinition();
                if ( namedType == null )
                    throw new ArgumentException( "The type cannot be an intrinsic type.", "type" );
                // The index is built on first use.
                members = this.GetMembersOfTypeElement( namedType );
            }
            else
            {
                members = this.GetMembersOfType( typeSignature );
            }


            List<MemberTypeCodeReference> references = new List<MemberTypeCodeReference>();

            foreach ( MemberTypeInfo reference in members )
            {
                // Non-references (original references) do not have an explicit specification, and are
                // already indexed by the reflection index. Only take into account references to generic
                // instances or arrays types.
                if (reference.Member.IsOriginal)
                {
                    // Only members whose IsOriginal is true are converted, through
                    // GetReflectionObjectImpl, into references paired with the requested Type.
                    references.Add(new MemberTypeCodeReference(type,reference.Member.GetReflectionObjectImpl(null, null, BindingOptions.Default)));
                }
            }

            return references.ToArray();
        }
    }
}
