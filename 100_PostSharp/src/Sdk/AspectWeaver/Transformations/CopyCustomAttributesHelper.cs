/*
 * Gathers custom attributes from a declaration according to copy-attribute annotations, then
 * applies them to another declaration while resolving conflicts with attributes it already has.
 * GetCustomAttributesInfos reads each annotation's type list and override action. For each
 * requested type, AddCopyCustomAttributesInfo records every attribute on the given declaration
 * whose type is assignable to it. CopyCustomAttributes then walks those records and, depending on
 * the override action, skips the attribute, reports an error, merges named arguments through
 * Merge, or adds a clone to the target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    static class CopyCustomAttributesHelper
    {
        public static IList<CopyCustomAttributesInfo> GetCustomAttributesInfos( IAnnotationValue[] copyAttributes, MetadataDeclaration targetElement )
        {
            // The capacity is only a starting size, since one annotation can contribute any number
            // of entries.
            List<CopyCustomAttributesInfo> customAttributes = new List<CopyCustomAttributesInfo>( copyAttributes.Length + 2 );

            foreach ( IAnnotationValue annotationInstance in copyAttributes )
            {
                // Read properties.
                CustomAttributeOverrideAction overrideAction =  annotationInstance.NamedArguments.GetRuntimeValue<CustomAttributeOverrideAction>("OverrideAction");


                // Get a single type or a list of types.
                object types = annotationInstance.ConstructorArguments[0].Value.Value;

                // The first constructor argument holds either one type signature or an enumerable
                // of them. A single type is tried first, and anything else goes through the
                // IEnumerable cast.
                ITypeSignature type = types as ITypeSignature;
                if ( type != null )
                {
                    AddCopyCustomAttributesInfo(targetElement, type, overrideAction, customAttributes);
                }
                else
                {
                    foreach ( ITypeSignature baseType in (IEnumerable) types )
                    {
                        AddCopyCustomAttributesInfo(targetElement, baseType, overrideAction, customAttributes );
                    }
                }
            }

            return customAttributes;
        }

        private static void AddCopyCustomAttributesInfo(MetadataDeclaration targetElement,
                                                            ITypeSignature baseType, CustomAttributeOverrideAction overrideAction, List<CopyCustomAttributesInfo> list)
        {
            // Find corresponding custom attributes
            foreach (CustomAttributeDeclaration customAttributeInstance in targetElement.CustomAttributes)
            {
                IType customAttributeType = customAttributeInstance.Constructor.DeclaringType;

                // Nullable and NullableContext attributes are skipped by full name, even when they
                // match the requested type.
                if (customAttributeType.Name == "System.Runtime.CompilerServices.NullableAttribute" ||
                    customAttributeType.Name == "System.Runtime.CompilerServices.NullableContextAttribute")
                    continue;

                // Assignability also matches derived types, so naming a base attribute type
                // collects every derived attribute. An attribute that matches two requested types
                // is added twice.
                if ( customAttributeType.IsAssignableTo( baseType ) )
                {
                    list.Add( new CopyCustomAttributesInfo( customAttributeInstance, overrideAction ) );


                }
            }
        }


        public static void CopyCustomAttributes( ICollection<CopyCustomAttributesInfo> customAttributes, MetadataDeclaration targetElement )
        {
            // A null collection means nothing to copy, and the target is left untouched.
            if ( customAttributes == null )
                return;

            ModuleDeclaration module = targetElement.Module;

            // Add required custom attributes if they are not already present.
            foreach ( var customAttributeInstance in customAttributes )
            {
                var templateCustomAttribute = customAttributeInstance.TemplateCustomAttribute;

                // Check custom attribute conflicts.
                bool addCustomAttribute = true;

                // With Add there is no conflict lookup, so the attribute is added even if one of
                // the same type already exists.
                if ( customAttributeInstance.OverrideAction != CustomAttributeOverrideAction.Add )
                {
                    // The template's type is translated into the target module so it can be looked
                    // up among the target's own attributes.
                    IType attributeType = (IType) ( (ITypeSignature) templateCustomAttribute.Constructor.DeclaringType ).TranslateType( module );

                    var conflictCustomAttributesEnumerator = targetElement.CustomAttributes.GetByTypeEnumerator( attributeType );

                    // Each existing attribute of that type is visited, so with a merge action the
                    // template's named arguments go into every one of them.
                    while ( conflictCustomAttributesEnumerator.MoveNext() )
                    {
                        switch ( customAttributeInstance.OverrideAction )
                        {
                            case CustomAttributeOverrideAction.Ignore:
                                addCustomAttribute = false;
                                break;

                            case CustomAttributeOverrideAction.Fail:
                                AspectWeaverMessageSource.Instance.Write(
                                    targetElement,
                                    SeverityType.Error,
                                    "LA0073",
                                    attributeType,
                                    targetElement.GetTokenType(),
                                    targetElement );
                                // Returning here also stops all remaining entries in the
                                // collection from being copied.
                                return;

                            case CustomAttributeOverrideAction.MergeAddProperty:
                                addCustomAttribute = false;
                                Merge( templateCustomAttribute, conflictCustomAttributesEnumerator.Current, false );
                                break;

                            case CustomAttributeOverrideAction.MergeReplaceProperty:
                                addCustomAttribute = false;
                                Merge( templateCustomAttribute, conflictCustomAttributesEnumerator.Current, true );
                                break;
                        }
                    }
                }


                // This stays true only for Add, or when no attribute of the same type was found.
                if ( addCustomAttribute )
                {
                    // Ensure that the custom attribute is visible.
                    var targetType = ( (ITypeSignature) targetElement.ParentType )?.GetTypeDefinition();
                    var templateCustomAttributeType = templateCustomAttribute.Constructor.DeclaringType;
                    // The error applies only when the target has a parent type and the attribute
                    // type is neither visible from it nor externally visible. The attribute is
                    // still added after the error is written.
                    if (targetType != null && !VisibilityHelper.IsVisible( templateCustomAttributeType, targetType ) &&
                         !VisibilityHelper.IsExternallyVisible( templateCustomAttributeType ) )
                    {
                        AspectWeaverMessageSource.Instance.Write(
                            targetElement,
                            SeverityType.Error,
                            "LA0201",
                            templateCustomAttributeType,
                            targetElement );
                    }


                    // A clone bound to the target module is added rather than the template
                    // declaration itself.
                    targetElement.CustomAttributes.Add( customAttributeInstance.TemplateCustomAttribute.Clone( module ) );
                }
            }
        }

        /// <summary>
        /// Only named arguments are merged, and constructor arguments stay as they are. For
        /// example, with source {A=1,B=2} and target {A=5}, merging without replacement gives
        /// {A=5,B=2}, and with replacement gives {A=1,B=2}.
        /// </summary>
        private static void Merge(CustomAttributeDeclaration source, CustomAttributeDeclaration target, bool replaceProperties )
        {
            // Serialization is invalidated first because the named arguments of the target change
            // below.
            target.InvalidateSerialization();

            foreach ( MemberValuePair namedArgument in source.NamedArguments )
            {
                MemberValuePair existingNamedArgument = target.NamedArguments[namedArgument.MemberName];
                if ( existingNamedArgument != null )
                {
                    if ( replaceProperties )
                    {
                        existingNamedArgument.Value = namedArgument.Value.Clone( target.Module );
                    }
                }
                else
                {
                    // Passing the current count as the index places the new pair after the
                    // existing ones.
                    existingNamedArgument = namedArgument.Clone( target.Module, target.NamedArguments.Count );
                    target.NamedArguments.Add( existingNamedArgument );
                }
            }
        }
    }
}
