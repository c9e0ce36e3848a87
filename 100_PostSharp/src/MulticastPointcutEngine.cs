/*
 * Selects which methods, fields, properties and events a multicast pointcut applies to. Initialize
 * reads the annotation's MemberName, Targets and Attributes arguments and stores them next to the
 * declared targets and attributes. EvaluatePointcut later checks the requested values against the
 * declared ones, or uses the declared ones when none were requested. It then filters the target
 * element's members: each must be original, pass the shared attribute comparer and, when a name
 * pattern exists, match it. Initialize must run first, and the first evaluation overwrites the
 * unset targets and attributes fields.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;
using static PostSharp.Sdk.User.Metrics;

internal class MulticastPointcutEngine : IPointcutEngine
{
    #region Methods

    /// <summary>
    /// Always returns true. Problems with the requested targets or attributes are reported only
    /// later, when EvaluatePointcut is enumerated.
    /// </summary>
    public bool Initialize( AspectWeaver aspectWeaver, IAnnotationInstance annotation, AdviceInfo adviceInfo, MulticastTargets multicastTargets, MulticastAttributes multicastAttributes )
    {
        if ( !aspectWeaver.ImplementationMetricsDisabled )
            CompilerUsage.UsedFeatures.Set.AddIfAbsent( "MulticastPointcut" );

        // The comparer is taken from the module cache rather than built for each pointcut; the
        // lambda supplies a new holder that wraps a comparer for the project.
        this.comparer = aspectWeaver.Module.Cache.GetItem( () => new MulticastComparerHolder( aspectWeaver.AspectInfrastructureTask.Project ) );

        this.pointcutAttribute = annotation;
        string targetName = annotation.Value.NamedArguments.GetRuntimeValue<string>( "MemberName" );
        this.targets = annotation.Value.NamedArguments.GetRuntimeValue<MulticastTargets>( "Targets" );
        this.declaredTargets = multicastTargets;
        this.declaredAttributes = multicastAttributes;
        // The effective attributes combine the declared attributes with the annotation's own
        // Attributes argument through StronglyConstrainedAttributes, and EvaluatePointcut checks
        // this combined value, not the raw argument.
        this.attributes = MulticastAttributeTask.StronglyConstrainedAttributes( multicastAttributes ,annotation.Value.NamedArguments.GetRuntimeValue<MulticastAttributes>( "Attributes" ));

        // Without a MemberName, targetName stays null and every name filter below is skipped.
        if ( targetName != null )
        {
            this.targetName = MulticastAttributeTask.CheckAndBuildWildcard( targetName, "MemberName", annotation.Value, annotation.TargetElement);
        }
        return true;
    }

    /// <summary>
    /// This is an iterator, so none of the checks or error messages run until the caller starts
    /// enumerating the result.
    /// </summary>
    public IEnumerable<PointcutMatch> EvaluatePointcut( AspectWeaverInstance instance )
    {
        if ( this.targets != MulticastTargets.None )
        {
            // Example: the requested targets are Method | Field and the declared targets are
            // Method only. The mask leaves Field, so PS0119 is written naming Field and nothing is
            // yielded.
            MulticastTargets unexpectedTargets = this.targets & ~this.declaredTargets;
            if ( unexpectedTargets != MulticastTargets.None )
            {
                CoreMessageSource.Instance.Write( this.pointcutAttribute, SeverityType.Error, "PS0119", this.pointcutAttribute.TargetElement, unexpectedTargets.ToString() );
                yield break;
            }
        }
        else
        {
            // No Targets argument means all declared targets. The field is overwritten, so any
            // later evaluation by this engine sees the declared value as if it had been requested.
            this.targets = this.declaredTargets;
        }

        if ( this.attributes != MulticastAttributes.None )
        {
            // The same subset check is made for attributes and is reported as PS0120.
            MulticastAttributes unexpectedAttributes = this.attributes & ~this.declaredAttributes;
            if ( unexpectedAttributes != 0 )
            {
                CoreMessageSource.Instance.Write( this.pointcutAttribute, SeverityType.Error, "PS0120", this.pointcutAttribute.TargetElement, unexpectedAttributes.ToString() );
                yield break;
            }
        }
        else
        {
            this.attributes = this.declaredAttributes;
        }


        // Enumerate the targets.

        IEnumerable<MethodDefDeclaration> methods = EmptyArray<MethodDefDeclaration>.GetInstance();
        IEnumerable<FieldDefDeclaration> fields = EmptyArray<FieldDefDeclaration>.GetInstance();
        IEnumerable<PropertyDeclaration> properties = EmptyArray<PropertyDeclaration>.GetInstance();
        IEnumerable<EventDeclaration> events = EmptyArray<EventDeclaration>.GetInstance();

        // Candidates depend on the kind of target element. A type contributes all its members. A
        // single method, field, property or event contributes only itself. Any other element
        // leaves all four sequences empty, so nothing is yielded.
        IType targetType = instance.TargetElement as IType;
        if( targetType != null)
        {
            TypeDefDeclaration typeDefinition = targetType.GetTypeDefinition();
            methods = typeDefinition.Methods;
            fields = typeDefinition.Fields;
            properties = typeDefinition.Properties;
            events = typeDefinition.Events;
        }
        else
        {
            IMethod method = instance.TargetElement as IMethod;
            if ( method != null)
            {
                methods = new Singleton<MethodDefDeclaration>( method.GetMethodDefinition() );
            }
            else
            {
                IField field = instance.TargetElement as IField;
                if ( field != null)
                {
                    fields = new Singleton<FieldDefDeclaration>( field.GetFieldDefinition() );
                }
                else
                {
                    PropertyDeclaration property = instance.TargetElement as PropertyDeclaration;
                    if ( property != null)
                    {
                        properties = new Singleton<PropertyDeclaration>( property );
                    }
                    else
                    {
                        EventDeclaration ev = instance.TargetElement as EventDeclaration;
                        if ( ev != null)
                        {
                            events = new Singleton<EventDeclaration>( ev );
                        }
                    }
                }
            }
        }

        // Instance and static constructors are methods too, so this loop runs if any of the three
        // method-like targets is requested.
        if ( (this.targets & (MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor)) != 0 )
        {
            foreach ( MethodDefDeclaration method in methods )
            {
                // Skip non-original methods.
                if ( !method.IsOriginal )
                    continue;

                // Inspect attribute constraints.

                MulticastMatch match =
                    this.comparer.Comparer.CompareMethodAttributes( this.attributes, method );

                if ( !match.IsSuccessful )
                    continue;

                // Check wildcards.

                bool isConstructor = method.Name == ".ctor";
                bool isStaticConstructor = method.Name == ".cctor";
                bool includeMethods = (this.targets & MulticastTargets.Method) != 0;
                bool includeInstanceConstructors = (this.targets & MulticastTargets.InstanceConstructor) != 0;
                bool includeStaticConstructors = (this.targets & MulticastTargets.StaticConstructor) != 0;

                // A name pattern whose text contains ctor and that matches .ctor includes instance
                // constructors even when Targets lacks InstanceConstructor. The next line does the
                // same for static constructors with .cctor. These flags depend only on fields, so
                // they are the same for every method.
                includeInstanceConstructors |= this.targetName != null && this.targetName.ToString().Contains( "ctor" ) && this.targetName.IsMatch( ".ctor" );
                includeStaticConstructors |= this.targetName != null && this.targetName.ToString().Contains( "ctor" ) && this.targetName.IsMatch( ".cctor" );

                // A method passes only if its own kind is included: instance constructor, static
                // constructor or ordinary method.
                if ( isConstructor && !includeInstanceConstructors ||
                     isStaticConstructor && !includeStaticConstructors ||
                     !isConstructor && !isStaticConstructor && !includeMethods )
                {
                    continue;
                }

                // The name pattern also applies to constructors, so a pattern that included them
                // must match their name as well.
                if ( this.targetName != null && !this.targetName.IsMatch( method.Name ) )
                {
                    continue;
                }

                yield return (PointcutMatch) method; 
            }
        }

        // Fields, properties and events go through the same filters as methods, in the same order:
        // originality, then attribute comparison, then the optional name pattern.
        if ( ( this.targets & MulticastTargets.Field ) != 0 )
        {
            foreach ( FieldDefDeclaration field in fields )
            {
                // Skip non-original fields.
                if ( !field.IsOriginal )
                    continue;

                // Inspect attribute constraints.

                MulticastMatch match =
                    this.comparer.Comparer.CompareFieldAttributes( this.attributes,
                                                     field );

                if ( !match.IsSuccessful )
                    continue;

                // Check wildcards.
                if ( this.targetName != null && !this.targetName.IsMatch( field.Name ) )
                {
                    continue;
                }

                yield return (PointcutMatch) field; 
            }
        }

        if ( ( this.targets & MulticastTargets.Property ) != 0 )
        {
            foreach ( PropertyDeclaration property in properties )
            {
                // Skip non-original properties.
                if ( !property.IsOriginal )
                    continue;

                // Inspect attribute constraints.

                MulticastMatch match =
                    this.comparer.Comparer.ComparePropertyAttributes( this.attributes,
                                                     property );

                if ( !match.IsSuccessful )
                    continue;

                // Check wildcards.
                if ( this.targetName != null && !this.targetName.IsMatch( property.Name ) )
                {
                    continue;
                }

                yield return (PointcutMatch) property; 
            }
        }

        if ( ( this.targets & MulticastTargets.Event ) != 0 )
        {
            foreach ( EventDeclaration ev in events )
            {
                // Skip non-original events.
                if ( !ev.IsOriginal )
                    continue;

                // Inspect attribute constraints.

                MulticastMatch match =
                    this.comparer.Comparer.CompareEventAttributes( this.attributes,
                                                     ev );

                if ( !match.IsSuccessful )
                    continue;

                // Check wildcards.
                if ( this.targetName != null && !this.targetName.IsMatch( ev.Name ) )
                {
                    continue;
                }

                yield return (PointcutMatch) ev; 
            }
        }
    }

    #endregion

    #region Other members


    /// <summary>
    /// The annotation that declares the pointcut, used as the source and location of error
    /// messages.
    /// </summary>
    IAnnotationInstance pointcutAttribute;

    /// <summary>
    /// The requested targets. When this is None, EvaluatePointcut replaces it with the declared
    /// targets.
    /// </summary>
    MulticastTargets targets;

    /// <summary>
    /// The compiled MemberName pattern, or null when there is no name filter.
    /// </summary>
    Regex targetName;

    /// <summary>
    /// The targets and attributes the caller of Initialize allows. The requested ones must be
    /// subsets of these.
    /// </summary>
    MulticastTargets declaredTargets;
    MulticastAttributes attributes;
    MulticastAttributes declaredAttributes;

    MulticastComparerHolder comparer;

    #endregion

    private class MulticastComparerHolder
    {
        public readonly MulticastAttributesComparer Comparer;

        public MulticastComparerHolder( Project project )
        {
            this.Comparer = new MulticastAttributesComparer( project );
        }
    }
}
