/*
 * Copies custom attributes from one metadata element onto another, following an override action
 * taken from each annotation. CollectAttributeTargets reads each annotation's OverrideAction and
 * its first constructor argument, which is either one type signature or a collection of them. It
 * pairs every attribute on the source element whose type is assignable to one of those types with
 * that action. ApplyAttributes then takes each pair and does one of four things on the annotated
 * element: adds a clone, skips it, reports an error, or merges its named arguments into same-typed
 * attributes already there.
 */
using System.Collections;
using System.Collections.Generic;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;

internal static class CustomAttributeCopier
{
    public static IList<AnnotationValue2> CollectAttributeTargets(
        IAnnotationValue[] annotations, MetadataDeclaration targetElement )
    {
        // The extra two slots only size the list at first; it still grows past them.
        List<AnnotationValue2> targets =
            new List<AnnotationValue2>( annotations.Length + 2 );

        foreach ( IAnnotationValue annotation in annotations )
        {
            CustomAttributeOverrideAction overrideAction =
                annotation.NamedArguments.GetRuntimeValue<CustomAttributeOverrideAction>( "OverrideAction" );

            object annotationType = annotation.ConstructorArguments[0].Value.Value;
            ITypeSignature type = annotationType as ITypeSignature;
            if ( type != null )
            {
                AddOverridesForType( targetElement, type, overrideAction, targets );
            }
            else
            {
                // Any value that is not a single type signature is treated as an enumerable whose
                // items are type signatures.
                IEnumerable types = (IEnumerable) annotationType;
                foreach ( ITypeSignature interfaceType in types )
                {
                    AddOverridesForType( targetElement, interfaceType, overrideAction, targets );
                }
            }
        }

        return targets;
    }

    private static void AddOverridesForType(
        MetadataDeclaration targetElement, ITypeSignature type,
        CustomAttributeOverrideAction overrideAction, List<AnnotationValue2> targets )
    {
        // An attribute assignable to several of the listed types is added once per match, so the
        // same declaration can appear more than once in targets.
        foreach ( CustomAttributeDeclaration attribute in targetElement.CustomAttributes )
        {
            if ( attribute.Constructor.DeclaringType.IsAssignableTo( type ) )
            {
                targets.Add( new AnnotationValue2( attribute, overrideAction ) );
            }
        }
    }

    public static void ApplyAttributes(
        ICollection<AnnotationValue2> overrides, MetadataDeclaration annotatedElement )
    {
        // A null collection means there is nothing to apply, and the element is left unchanged.
        if ( overrides == null )
        {
            return;
        }

        ModuleDeclaration module = annotatedElement.Module;
        foreach ( AnnotationValue2 customAttribOverride in overrides )
        {
            CustomAttributeDeclaration customAttribute = customAttribOverride.CustomAttributeDeclaration;

            bool add = true;
            // With Add, existing attributes of the same type are not looked up at all, so the
            // clone is added alongside them.
            if ( customAttribOverride.OverrideAction != CustomAttributeOverrideAction.Add )
            {
                // The type is translated into the annotated element's module so the by-type lookup
                // matches attributes declared there.
                IType translatedType =
                    (IType)
                    customAttribute.Constructor.DeclaringType.TranslateType( module );

                using ( IEnumerator<CustomAttributeDeclaration> enumerator =
                    annotatedElement.CustomAttributes.GetByTypeEnumerator( translatedType ) )
                {
                    // Ignore and the merge actions only clear add when at least one attribute of
                    // that type exists. For example, MergeAddProperty on an element with no such
                    // attribute leaves add true, and a clone is added.
                    while ( enumerator.MoveNext() )
                    {
                        CustomAttributeOverrideAction overrideAction = customAttribOverride.OverrideAction;
                        switch ( overrideAction )
                        {
                            case CustomAttributeOverrideAction.Ignore:
                                add = false;
                                break;

                            case CustomAttributeOverrideAction.Fail:
                                SdkMessages.Messages.Write(
                                    annotatedElement, SeverityType.Error, "LA0073",
                                    new object[] { translatedType, annotatedElement.GetTokenType(), annotatedElement } );
                                // Returning here also stops every later override in the collection
                                // from being applied.
                                return;

                            case CustomAttributeOverrideAction.MergeAddProperty:
                                add = false;
                                // Passing false keeps the target's existing value for each name
                                // that both attributes define.
                                MergeCustomAttribute( customAttribute, enumerator.Current, false );
                                break;

                            case CustomAttributeOverrideAction.MergeReplaceProperty:
                                add = false;
                                MergeCustomAttribute( customAttribute, enumerator.Current, true );
                                break;
                        }
                    }
                }
            }

            if ( add )
            {
                // The clone is made for the annotated element's module rather than sharing the
                // source declaration.
                annotatedElement.CustomAttributes.Add( customAttribOverride.CustomAttributeDeclaration.Clone(module) );
            }
        }
    }

    private static void MergeCustomAttribute(
        CustomAttributeDeclaration source, CustomAttributeDeclaration target, bool updateExistingArgument )
    {
        // Invalidate the target serialization. This means that the custom attribute will be serialized
        // at a later moment (most probably, the next time we save the assembly).
        target.InvalidateSerialization();

        foreach ( MemberValuePair sourceArgument in source.NamedArguments )
        {
            // The lookup by member name yields null when the target has no argument of that name,
            // which selects the append branch.
            MemberValuePair targetArgument = target.NamedArguments[sourceArgument.MemberName];
            if ( targetArgument != null )
            {
                // There already is an argument with the same name, which means that it needs to be updated.
                if ( updateExistingArgument )
                {
                    targetArgument.Value = sourceArgument.Value.Clone( target.Module );
                }
            }
            else
            {
                // Count is taken before the Add, so with two existing named arguments the new pair
                // gets index 2.
                targetArgument = sourceArgument.Clone( target.Module, target.NamedArguments.Count );
                target.NamedArguments.Add( targetArgument );
            }
        }
    }
}
