using System;
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Gives annotations to the annotation repository (every task of the project that implements it is asked).
    /// </summary>
    public interface IAnnotationProvider : IService
    {
        IEnumerator<IAnnotationInstance> GetAnnotations();
    }

    /// <summary>
    /// The task of the task type "AnnotationRepository": the annotations of the module (the custom attributes and the
    /// annotations that the <see cref="IAnnotationProvider"/> tasks give), found by type. The task type
    /// "MulticastAttribute" replaces the multicast attributes by their instances on the elements they select.
    /// </summary>
    public sealed class AnnotationRepositoryTask : Task, IAnnotationRepositoryService, IAnnotationRepositoryReflectionService
    {
        private List<IAnnotationInstance> annotations = new List<IAnnotationInstance>();
        private Dictionary<TypeDefDeclaration, List<IAnnotationInstance>> annotationsByType;

        public override bool Execute()
        {
            List<IAnnotationInstance> collected = new List<IAnnotationInstance>();

            foreach ( IAnnotationProvider provider in this.Project.GetServices<IAnnotationProvider>() )
            {
                IEnumerator<IAnnotationInstance> enumerator = provider.GetAnnotations();
                while ( enumerator.MoveNext() )
                    collected.Add( enumerator.Current );
            }

            this.SetAnnotations( collected );
            return true;
        }

        /// <summary>
        /// Gets the annotations of the repository, in the order they were found.
        /// </summary>
        internal IReadOnlyList<IAnnotationInstance> Annotations => this.annotations;

        /// <summary>
        /// Replaces the annotations of the repository.
        /// </summary>
        internal void SetAnnotations( List<IAnnotationInstance> newAnnotations )
        {
            this.annotations = newAnnotations;
            this.annotationsByType = null;
        }

        public void RemoveAnnotation( IAnnotationInstance annotation )
        {
            this.annotations.Remove( annotation );
            this.annotationsByType = null;
        }

        public IEnumerator<IAnnotationInstance> GetAnnotationsOfType( Type type, bool includeDerivedTypes, bool deep )
        {
            // Found in the domain: the module may reference only types derived from it.
            TypeDefDeclaration typeDef = this.Project.Module.Domain?.FindTypeDefinition( type, BindingOptions.DontThrowException );

            if ( typeDef == null )
                return ((IEnumerable<IAnnotationInstance>) Array.Empty<IAnnotationInstance>()).GetEnumerator();

            return this.GetAnnotationsOfType( typeDef, includeDerivedTypes, deep );
        }

        /// <summary>
        /// Enumerates the annotations of a type; with <paramref name="includeDerivedTypes"/>, also those of the types that
        /// derive from it or implement it, directly or (<paramref name="deep"/>) through their base types and interfaces.
        /// </summary>
        public IEnumerator<IAnnotationInstance> GetAnnotationsOfType( TypeDefDeclaration type, bool includeDerivedTypes, bool deep )
        {
            List<IAnnotationInstance> result = new List<IAnnotationInstance>();

            foreach ( KeyValuePair<TypeDefDeclaration, List<IAnnotationInstance>> pair in this.GetIndex() )
            {
                if ( TypeMatches( pair.Key, type, includeDerivedTypes, deep ) )
                    result.AddRange( pair.Value );
            }

            return result.GetEnumerator();
        }

        // The annotations as the runtime library's ReflectionSearch gives them to an aspect's build-time code: the
        // element and the attribute as reflection objects.
        IEnumerable<CustomAttributeInstance> IAnnotationRepositoryReflectionService.GetAnnotationsOfType( Type attributeType, bool includeDerivedTypes )
        {
            List<CustomAttributeInstance> result = new List<CustomAttributeInstance>();
            IEnumerator<IAnnotationInstance> enumerator = this.GetAnnotationsOfType( attributeType, includeDerivedTypes, true );
            while ( enumerator.MoveNext() )
                result.Add( ToCustomAttributeInstance( enumerator.Current, enumerator.Current.TargetElement.GetReflectionObjectImpl( null, null, BindingOptions.Default ) ) );

            return result;
        }

        IEnumerable<CustomAttributeInstance> IAnnotationRepositoryReflectionService.GetAnnotationsOnTarget( object target, ReflectionSearchOptions options )
        {
            List<CustomAttributeInstance> result = new List<CustomAttributeInstance>();
            bool hierarchy = ( options & ( ReflectionSearchOptions.Inherited | ReflectionSearchOptions.FlattenHierarchy ) ) != 0;

            for ( object element = target; element != null; element = hierarchy ? ( element as Type )?.BaseType : null )
            {
                if ( this.Project.Module.FindDeclaration( element, out MetadataDeclaration declaration, out TokenType tokenType ) &&
                     declaration.Module == this.Project.Module )
                {
                    foreach ( IAnnotationInstance annotation in this.annotations )
                    {
                        if ( annotation.TargetElement == declaration )
                            result.Add( ToCustomAttributeInstance( annotation, element ) );
                    }
                }
                else if ( element is System.Reflection.ICustomAttributeProvider provider )
                {
                    foreach ( Attribute attribute in provider.GetCustomAttributes( false ) )
                        result.Add( new CustomAttributeInstance( element, attribute, null ) );
                }
            }

            return result;
        }

        private static CustomAttributeInstance ToCustomAttributeInstance( IAnnotationInstance annotation, object target )
            => new CustomAttributeInstance( target, annotation.Value.ConstructRuntimeObject() as Attribute, AnnotationValue.ToObjectConstruction( annotation.Value, null ) );

        private static bool TypeMatches( TypeDefDeclaration annotationType, TypeDefDeclaration type, bool includeDerivedTypes, bool deep )
        {
            if ( annotationType == type || MemberLookup.TypeMatches( annotationType, type ) )
                return true;

            if ( !includeDerivedTypes )
                return false;

            if ( deep )
                return annotationType.IsDerivedFrom( type );

            if ( annotationType.BaseType != null && MemberLookup.TypeMatches( annotationType.BaseType, type ) )
                return true;

            foreach ( InterfaceImplementationDeclaration implementation in annotationType.InterfaceImplementations )
            {
                if ( MemberLookup.TypeMatches( implementation.ImplementedInterface, type ) )
                    return true;
            }

            return false;
        }

        private Dictionary<TypeDefDeclaration, List<IAnnotationInstance>> GetIndex()
        {
            if ( this.annotationsByType != null )
                return this.annotationsByType;

            Dictionary<TypeDefDeclaration, List<IAnnotationInstance>> index = new Dictionary<TypeDefDeclaration, List<IAnnotationInstance>>();

            foreach ( IAnnotationInstance annotation in this.annotations )
            {
                TypeDefDeclaration typeDef = GetAnnotationType( annotation );
                if ( typeDef == null )
                    continue;

                if ( !index.TryGetValue( typeDef, out List<IAnnotationInstance> list ) )
                {
                    list = new List<IAnnotationInstance>();
                    index.Add( typeDef, list );
                }

                list.Add( annotation );
            }

            return this.annotationsByType = index;
        }

        /// <summary>
        /// Gets the type definition of an annotation (<c>null</c> when it cannot be bound).
        /// </summary>
        internal static TypeDefDeclaration GetAnnotationType( IAnnotationInstance annotation )
        {
            return annotation.Value?.Constructor?.DeclaringType?.GetTypeDefinition( BindingOptions.DontThrowException );
        }
    }

    /// <summary>
    /// An annotation value applied to an element other than the one that carries it (a multicast attribute on one of
    /// the elements it selects).
    /// </summary>
    internal sealed class MulticastAnnotationInstance : IAnnotationInstance
    {
        public MulticastAnnotationInstance( IAnnotationValue value, MetadataDeclaration targetElement, IAnnotationInstance origin )
        {
            this.Value = value;
            this.TargetElement = targetElement;
            this.Origin = origin;
        }

        public IAnnotationValue Value { get; }

        public MetadataDeclaration TargetElement { get; }

        /// <summary>
        /// Gets the annotation that was multicast.
        /// </summary>
        public IAnnotationInstance Origin { get; }

        public override string ToString() => this.Value + " on " + this.TargetElement;
    }
}
