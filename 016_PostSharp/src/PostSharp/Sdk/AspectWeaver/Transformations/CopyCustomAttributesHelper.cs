using System.Collections.Generic;
using System.Linq;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Aspects.Advices;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Exposes utility methods used by aspects weavers that implement the <see cref="ICustomAttributeAdvice"/>
    /// interface.
    /// </summary>
    static class CopyCustomAttributesHelper
    {
        /// <summary>
        /// Extracts a list of custom attribute info from a <see cref="CopyCustomAttributesAspectBase"/> attribute.
        /// </summary>
        /// <param name="copyAttributes">An array of instances of the pseudo-custom attribute
        /// <see cref="CopyCustomAttributesAspectBase"/>.</param>
        /// <param name="targetElement">The target element to which the custom attribute will be copied.</param>
        /// <returns>A collection of <see cref="CopyCustomAttributesInfo"/></returns>
        public static IList<CopyCustomAttributesInfo> GetCustomAttributesInfos(
            IAnnotationValue[] copyAttributes,
            MetadataDeclaration targetElement)
        {
            // The extra two slots are only an initial capacity; the list grows past it when one
            // type matches several attributes on the target.
            List<CopyCustomAttributesInfo> list = new List<CopyCustomAttributesInfo>(copyAttributes.Length + 2);

            foreach (IAnnotationValue annotationValue in copyAttributes)
            {
                // The same override action applies to every attribute type named by this
                // annotation, whether it gave one type or an array.
                CustomAttributeOverrideAction overrideAction = annotationValue.NamedArguments.GetRuntimeValue<CustomAttributeOverrideAction>("OverrideAction");
                // The first constructor argument holds the attribute type or types to copy; an
                // annotation without constructor arguments fails here.
                object attributeTypeValue = annotationValue.ConstructorArguments[0].Value.Value;
                
                // The type can be either an array of TypeOf either a single TypeOf.
                ITypeSignature attributeType = attributeTypeValue as ITypeSignature;

                // A value that is not a single type signature is cast to a sequence of type
                // signatures below; any other value throws at the cast.
                if (attributeType != null)
                    AddCopyCustomAttributesInfo(targetElement, attributeType, overrideAction, list);
                else
                {
                    // The value is an array.
                    foreach (ITypeSignature typeSignature in (IEnumerable<ITypeSignature>)attributeTypeValue)
                        AddCopyCustomAttributesInfo(targetElement, typeSignature, overrideAction, list);
                }
            }

            // An empty list means no attribute on the target matched any of the requested types.
            return list;
        }

        /// <summary>
        /// Adds every custom attribute of the target whose type is the requested type or derives
        /// from it, so asking for a base attribute type also selects its subclasses. Duplicates are
        /// not removed when several requested types match the same attribute.
        /// </summary>
        private static void AddCopyCustomAttributesInfo(MetadataDeclaration targetElement, ITypeSignature attributeType, CustomAttributeOverrideAction overrideAction, List<CopyCustomAttributesInfo> list)
        {
            foreach(CustomAttributeDeclaration customAttribute in targetElement.CustomAttributes)
                if (customAttribute.Constructor.DeclaringType.IsAssignableTo(attributeType))
                    list.Add(new CopyCustomAttributesInfo(customAttribute, overrideAction));
        }

        /// <summary>
        /// Copies custom attributes to the target element.
        /// </summary>
        /// <param name="customAttributes">Descriptions of custom attributes to be copied.</param>
        /// <param name="targetElement">Target element on which <paramref name="customAttributes"/> shall be</param>
        public static void CopyCustomAttributes(ICollection<CopyCustomAttributesInfo> customAttributes, MetadataDeclaration targetElement)
        {
            // A null collection means there is nothing to copy; an empty one does the same by
            // falling through the loop.
            if (customAttributes == null) return;

            ModuleDeclaration module = targetElement.Module;

            foreach (CopyCustomAttributesInfo customAttributesInfo in customAttributes)
            {
                CustomAttributeDeclaration templateCAD = customAttributesInfo.TemplateCustomAttribute;
                bool addCA = true;

                // With DoNothing the template is added even when the target already has an
                // attribute of the same type.
                if (customAttributesInfo.OverrideAction != CustomAttributeOverrideAction.DoNothing)
                {
                    // The attribute type is translated into the target's module so it can be
                    // compared with attributes already there.
                    IType targetType = (IType)templateCAD.Constructor.DeclaringType.TranslateType(module);

                    // Let's find existing attributes with the same type.
                    IEnumerator<CustomAttributeDeclaration> existingAttributesEnumerator = targetElement.CustomAttributes.GetByTypeEnumerator(targetType);

                    // Each existing attribute of the same type is visited; with the merge actions
                    // every one of them is merged with the template.
                    while (existingAttributesEnumerator.MoveNext())
                    {
                        switch (customAttributesInfo.OverrideAction)
                        {
                            case CustomAttributeOverrideAction.Skip:
                                // Only this attribute is skipped; the remaining attributes in the
                                // collection are still copied.
                                addCA = false;
                                break;

                            case CustomAttributeOverrideAction.Warn:
                                // Reported with warning severity; only this attribute is skipped.
                                AspectWeaverMessageSource.Instance.Write(SeverityType.Warning, "LA0073", new object[] { targetType, targetElement.GetTokenType(), targetElement });
                                addCA = false;
                                break;

                            case CustomAttributeOverrideAction.AddProperties:
                                // Once at least one existing attribute was merged, the template
                                // itself is not added, avoiding a second attribute of the same
                                // type.
                                addCA = false;
                                Merge(templateCAD, existingAttributesEnumerator.Current, false);
                                break;

                            case CustomAttributeOverrideAction.UpdateProperties:
                                addCA = false;
                                Merge(templateCAD, existingAttributesEnumerator.Current, true);
                                break;
                        }
                    }
                }

                
                // Adds a copy made for the target's module, so the template declaration is never
                // attached to the target itself.
                if ( addCA )
                    targetElement.CustomAttributes.Add(customAttributesInfo.TemplateCustomAttribute.Clone(module));
            }
        }

        /// <summary>
        /// Copies named arguments from source into target. Arguments present only on the target are
        /// kept; with replaceProperties false a shared argument keeps the target's value, with true
        /// it takes the source's value.
        /// </summary>
        static private void Merge(CustomAttributeDeclaration source, CustomAttributeDeclaration target, bool replaceProperties)
        {
            foreach (MemberValuePair mvp in source.NamedArguments)
            {
                MemberValuePair targetMvp = target.NamedArguments[mvp.MemberName];
                
                if (targetMvp != null)
                {
                    if (replaceProperties)
                        targetMvp.Value = mvp.Value.Clone(target.Module);
                }
                else
                    target.NamedArguments.Add(mvp.Clone(target.Module));
            }
        }

    }
}
