/*
 * Finds custom attributes on a declaration whose types are assignable to the types named by
 * annotation values, and records each one with an override action. Later, it copies those
 * attributes onto another declaration. BuildAttributeAdvices reads each annotation's
 * OverrideAction named argument and its first constructor argument, which holds one type or a
 * collection of types. It passes each type to AddInheritedCustomAttribute, which scans the
 * context's attributes. ApplyAttributeAdvices then checks each advice against attributes of the
 * same type already on the target. It warns, skips, merges through MemberwiseReplaceArguments, or
 * clones the attribute into the target module.
 */
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Sdk.Utilities;

internal static class CustomAttributeAdvices
{
    /// <summary>
    /// Creates a list of  <see cref="AttributeAdvice"/> at weave time, casting actual values to actual <see cref="ITypeSignature"/> values.
    /// </summary>
    public static IList<AttributeAdvice> BuildAttributeAdvices( IAnnotationValue[] annotationValues,
        MetadataDeclaration contextDeclaration )
    {
        // The capacity is only a starting size. One annotation can yield any number of advices, so
        // the list grows as needed.
        var list = new List<AttributeAdvice>( annotationValues.Length + 2 );

        foreach ( var annotationValue in annotationValues )
        {
            CustomAttributeOverrideAction customAttributeOverrideAction =
                annotationValue.NamedArguments.GetRuntimeValue<CustomAttributeOverrideAction>( "OverrideAction" );

            // The first constructor argument is either a single type signature or an enumerable of
            // them. The branch below handles each shape.
            object requiredTypeObj = annotationValue.ConstructorArguments[0].Value.Value;

            if ( requiredTypeObj is ITypeSignature requiredType )
            {
                AddInheritedCustomAttribute( contextDeclaration, requiredType, customAttributeOverrideAction, list );
            }
            else
            {
                foreach ( ITypeSignature requiredTypeItem in (System.Collections.IEnumerable) requiredTypeObj )
                {
                    AddInheritedCustomAttribute( contextDeclaration, requiredTypeItem, customAttributeOverrideAction,
                        list );
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Adds inherited custom attributes.
    /// </summary>
    private static void AddInheritedCustomAttribute( MetadataDeclaration contextDeclaration,
        ITypeSignature requiredType, CustomAttributeOverrideAction overrideAction, List<AttributeAdvice> adviceList)
    {
        // Every attribute on the context is tested against this one required type. An attribute
        // that matches several required types, across calls, is added once per match.
        foreach ( var item in contextDeclaration.CustomAttributes )
        {
            var typeDef = item.Constructor.DeclaringType;
            // The match is on the full type name as a string, so these two compiler-generated
            // nullability attributes are never copied.
            if (typeDef.Name == "System.Runtime.CompilerServices.NullableAttribute" ||
                typeDef.Name == "System.Runtime.CompilerServices.NullableContextAttribute" )
            {
                // Skip known attributes that are not supposed to be added.
                continue;
            }
            // Assignability means attributes derived from the required type are collected too, not
            // only exact matches.
            if ( typeDef.IsAssignableTo( requiredType ) )
            {
                adviceList.Add( new AttributeAdvice( item, overrideAction  ) );
            }
        }
    }

    /// <summary>
    /// Imports custom attributes specified in <see cref="AttributeAdvice"/> into a weave-time context type.
    /// </summary>
    public static void ApplyAttributeAdvices( ICollection<AttributeAdvice> customAttributeAdvices,
        MetadataDeclaration contextDeclaration )
    {
        // A null collection means there is nothing to apply, so the target is left unchanged.
        if ( customAttributeAdvices == null )
        {
            return;
        }

        ModuleDeclaration context = contextDeclaration.Module;

        foreach ( AttributeAdvice advice in customAttributeAdvices )
        {
            var customAttributeDeclaration = advice.CustomAttribute;
            // This stays true when the action is Add, or when the target has no attribute of the
            // same type. In both cases the advice's attribute is cloned and added below.
            bool isDefault = true;
            if ( advice.OverrideAction != CustomAttributeOverrideAction.Add )
            {
                // The attribute type is translated into the target module so the lookup by type
                // finds attributes declared there.
                IType attributeType = (IType) customAttributeDeclaration.Constructor.DeclaringType.TranslateType( context );
                var existingCustomAttributes = contextDeclaration.CustomAttributes.GetByTypeEnumerator( attributeType );
                // Every existing attribute of that type is handled. With a merge action, each of
                // them receives the source's named arguments.
                while ( existingCustomAttributes.MoveNext() )
                {
                    switch ( advice.OverrideAction )
                    {
                        // With Default, an existing attribute produces warning LA0073. The
                        // existing attribute is kept and the new one is not added.
                        case CustomAttributeOverrideAction.Default:
                            Diagnostics2.TheMessageSource.Write( contextDeclaration,
                            SeverityType.Warning, "LA0073",
                            attributeType, contextDeclaration.GetTokenType(), contextDeclaration );
                            isDefault = false;
                            break;
                        case CustomAttributeOverrideAction.Ignore:
                            isDefault = false;
                            break;
                        case CustomAttributeOverrideAction.MergeAddProperty:
                            isDefault = false;
                            // False keeps the destination's values for named arguments present on
                            // both, and only adds the missing ones.
                            MemberwiseReplaceArguments( customAttributeDeclaration, existingCustomAttributes.Current, false );
                            break;
                        case CustomAttributeOverrideAction.MergeReplaceProperty:
                            isDefault = false;
                            // True overwrites shared named arguments with the source's values, and
                            // also adds the missing ones.
                            MemberwiseReplaceArguments( customAttributeDeclaration, existingCustomAttributes.Current, true );
                            break;
                    }
                }
            }


            if ( isDefault )
            {
                // When the declaration has no parent type, the visibility check is skipped.
                TypeDefDeclaration contextTypeDef = contextDeclaration.ParentType?.GetTypeDefinition();
                IType attType = advice.CustomAttribute.Constructor.DeclaringType;
                // The warning does not block the attribute. It is still added on the next step.
                if ( contextTypeDef != null 
                     && !attType.IsVisible( contextTypeDef )
                     && !attType.IsExternallyVisible())
                {
                    // Adding an internal attribute makes a member/type internal, and we don't want that.
                    Diagnostics2.TheMessageSource.Write( contextDeclaration, SeverityType.Warning, "LA0201", attType, contextDeclaration );
                }
                contextDeclaration.CustomAttributes.Add( advice.CustomAttribute.Clone( context ) );
            }

        }
    }

    /// <summary>
    /// Copies the source's named arguments into the destination. For example, take source {A=1,
    /// B=2} and destination {A=5}. With the flag false the result is {A=5, B=2}; with true it is
    /// {A=1, B=2}.
    /// </summary>
    private static void MemberwiseReplaceArguments( CustomAttributeDeclaration source, CustomAttributeDeclaration destination, bool replaceParamsNotOnDest  )
    {
        destination.InvalidateSerialization();
        foreach ( var sourcePair in source.NamedArguments )
        {
            var destinationPair = destination.NamedArguments[sourcePair.MemberName];
            if (destinationPair != null)
            {
                if ( replaceParamsNotOnDest )
                {
                    destinationPair.Value = sourcePair.Value.Clone( destination.Module );
                }
            }
            else
            {
                // A named argument missing from the destination is cloned into the destination's
                // module before being added.
                destinationPair = sourcePair.Clone(destination.Module, destination.NamedArguments.Count );
                destination.NamedArguments.Add(destinationPair);
            }
        }
    }
}
