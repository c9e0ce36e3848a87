/*
 * Chooses the members that a multicast pointcut applies to. Initialize reads the annotation's
 * MemberName, Targets and Attributes arguments and stores them next to the target and attribute
 * sets the caller passes in. EvaluatePointcut first reports an error and yields nothing if the
 * requested targets or attributes go outside the caller's sets. Otherwise it lazily yields
 * matching methods, fields, properties and events of the aspect's target element. Initialize must
 * run before EvaluatePointcut, because the latter reads the fields it sets and may overwrite them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Observers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;

internal class MemberPointcutEngine : IPointcutEngine
{
    private MulticastTargets targets;
    private MulticastAttributes attributes;
    /// <summary>
    /// Stays null when MemberName is absent, and then member names are not filtered at all.
    /// </summary>
    private Regex nameRegex;

    private IAnnotationInstance annotation;
    private MulticastTargets forbiddenTargets;
    private MulticastAttributes forbiddenAttributes;

    /// <summary>
    /// Taken from the module cache so that engines working on the same module can share one
    /// comparer instead of each building its own.
    /// </summary>
    private ComparerHolder cachedData;

    public void Initialize( AspectWeaver aspectWeaver, IAnnotationInstance annotation, MulticastTargets forbiddenTargets, MulticastAttributes forbiddenAttributes )
    {
        if (!aspectWeaver.IsAspectWeaverDesigner)
            PostSharp.Sdk.User.Metrics.UsedFeatures.Set.AddIfAbsent( "MulticastPointcut" );

        this.cachedData = aspectWeaver.Module.Cache.GetItem( () => new ComparerHolder( aspectWeaver.Module ) );

        this.annotation = annotation;

        string memberName = annotation.Value.NamedArguments.GetRuntimeValue<string>("MemberName");

        this.targets = annotation.Value.NamedArguments.GetRuntimeValue<MulticastTargets>( "Targets" );
        this.forbiddenTargets = forbiddenTargets;
        this.forbiddenAttributes = forbiddenAttributes;
        this.attributes = MulticastAttributeTask.GetAttributes( forbiddenAttributes, annotation.Value.NamedArguments.GetRuntimeValue<MulticastAttributes>( "Attributes" ) );
        
        if ( memberName != null )
        {
            this.nameRegex = MulticastAttributeTask.GetRegex( memberName, "MemberName", annotation.Value, annotation.TargetElement );
        }
    }

    public IEnumerable<MetadataDeclaration> EvaluatePointcut( AspectWeaverInstance aspect )
    {

        // Because this is an iterator, these checks and any error run only when the result is
        // enumerated. Example: targets Method|Field with forbiddenTargets Method leaves Field,
        // which is reported as PS0119.
        if (this.targets != 0)
        {
            MulticastTargets forbidden = this.targets & ~this.forbiddenTargets;

            if (forbidden != 0)
            {
                CoreMessageSource.Instance.Write(this.annotation, SeverityType.Error, "PS0119",
                                                 this.annotation.TargetElement, forbidden.ToString());
                yield break;
            }
        }
        else
        {
            // A zero Targets argument means every kind in forbiddenTargets. The field is
            // overwritten, so a later evaluation sees the resolved value rather than zero.
            this.targets = this.forbiddenTargets;
        }
        if (this.attributes != 0)
        {
            MulticastAttributes forbiddenAttributes = this.attributes & ~this.forbiddenAttributes;

            if (forbiddenAttributes != 0)
            {
                CoreMessageSource.Instance.Write(this.annotation, SeverityType.Error, "PS0120",
                                                 this.annotation.TargetElement,
                                                 forbiddenAttributes.ToString());
                yield break;
            }
        }
        else
        {
            // As with targets, zero means use forbiddenAttributes, and the field keeps the
            // resolved value.
            this.attributes = this.forbiddenAttributes;
        }
    
        // Empty defaults let each kind's loop run without null checks. For example, a method
        // target leaves the field, property and event sequences empty.
        IEnumerable<MethodDefDeclaration> methodDeclarations = EmptyArray<MethodDefDeclaration>.GetInstance();
        IEnumerable<FieldDefDeclaration> fieldDeclarations = EmptyArray<FieldDefDeclaration>.GetInstance();
        IEnumerable<PropertyDeclaration> propgertyDeclaraions = EmptyArray<PropertyDeclaration>.GetInstance();
        IEnumerable<EventDeclaration> eventDeclarations = EmptyArray<EventDeclaration>.GetInstance();


        IType type;
        IMethod method;
        IField field;
        PropertyDeclaration property;
        EventDeclaration eventDeclaration;

        // A type target expands to all members its definition declares. Method and field targets
        // are resolved to their definitions. A target matching none of these branches leaves all
        // four sequences empty and yields nothing.
        if ((type = aspect.TargetElement as IType) != null)
        {
            TypeDefDeclaration typeDef = type.GetTypeDefinition();

            methodDeclarations = typeDef.Methods;
            fieldDeclarations = typeDef.Fields;
            propgertyDeclaraions = typeDef.Properties;
            eventDeclarations = typeDef.Events;

        }
        else if ((method = aspect.TargetElement as IMethod) != null)
        {
            methodDeclarations = new Singleton<MethodDefDeclaration>(method.GetMethodDefinition());
        }
        else if ((field = aspect.TargetElement as IField) != null)
        {
            fieldDeclarations = new Singleton<FieldDefDeclaration>(field.GetFieldDefinition());
        }
        else if ((property = aspect.TargetElement as PropertyDeclaration) != null)
        {
            propgertyDeclaraions = new Singleton<PropertyDeclaration>(property);
        }
        else if ((eventDeclaration = aspect.TargetElement as EventDeclaration) != null)
        {
            eventDeclarations = new Singleton<EventDeclaration>(eventDeclaration);
        }

        // Constructors are methods here, so this block runs if any of the three method-like bits
        // is set. Each method is then filtered by its own kind below.
        if ((this.targets & (MulticastTargets.InstanceConstructor | MulticastTargets.Method | MulticastTargets.StaticConstructor)) != 0)
        {
            foreach (MethodDefDeclaration methodDef in methodDeclarations)
            {
                // Only members with IsOriginal set that pass the attribute comparison reach the
                // kind and name checks.
                if ( methodDef.IsOriginal && this.cachedData.Comparer.CompareMethodAttributes(  this.attributes, methodDef ))
                {
                    // ".ctor" needs InstanceConstructor, ".cctor" needs StaticConstructor, and any
                    // other name needs Method.
                    if ((methodDef.Name == ".ctor") && ((this.targets & MulticastTargets.InstanceConstructor) == 0))
                        continue;

                    if ((methodDef.Name == ".cctor") && ((this.targets & MulticastTargets.StaticConstructor) == 0))
                        continue;

                    if ((methodDef.Name != ".ctor") && (methodDef.Name != ".cctor") && ((this.targets & MulticastTargets.Method) == 0))
                        continue;

                    // The name pattern is tested last, only against members whose kind is already
                    // allowed.
                    if ((this.nameRegex != null) && (!this.nameRegex.IsMatch(methodDef.Name)))
                        continue;

                    yield return methodDef;
                }

            }
        }

        // Fields, properties and events follow the same steps: kind bit, IsOriginal, attribute
        // comparison, then the optional name pattern. Results come out in the order methods,
        // fields, properties, events.
        if ((this.targets & (MulticastTargets.Field)) != 0)
        {
            foreach (FieldDefDeclaration fieldDef in fieldDeclarations)
            {
                if (fieldDef.IsOriginal  && this.cachedData.Comparer.CompareFieldAttributes(  this.attributes, fieldDef ))
                {
                    

                    if ((this.nameRegex != null) && (!this.nameRegex.IsMatch(fieldDef.Name)))
                        continue;

                    yield return fieldDef;
                }

            }
        }

        if ((this.targets & (MulticastTargets.Property)) != 0)
        {
            foreach (PropertyDeclaration propertyDef in propgertyDeclaraions)
            {
                if (propertyDef.IsOriginal && this.cachedData.Comparer.ComparePropertyAttributes(  this.attributes, propertyDef ))
                {

                    if ((this.nameRegex != null) && (!this.nameRegex.IsMatch(propertyDef.Name)))
                        continue;

                    yield return propertyDef;
                }

            }        
        }

        if ((this.targets & (MulticastTargets.Event)) != 0)
        {
            foreach (EventDeclaration eventDef in eventDeclarations)
            {
                if (eventDef.IsOriginal && this.cachedData.Comparer.CompareEventAttributes(  this.attributes, eventDef))
                {
                    if ((this.nameRegex != null) && (!this.nameRegex.IsMatch(eventDef.Name)))
                        continue;

                    yield return eventDef;
                }
            }        
        }

    }

    /// <summary>
    /// Wraps the comparer so the module cache factory can create and hold one instance per module.
    /// </summary>
    private class ComparerHolder
    {
        public readonly MulticastAttributesComparer Comparer;

        public ComparerHolder( ModuleDeclaration module )
        {
            this.Comparer = new MulticastAttributesComparer(module);
        }
    }
}
