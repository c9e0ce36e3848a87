/*
 * Finds the AllowFreeInstancesAttribute on a type or on the nearest base type that carries it, and
 * keeps one shared entry per aspect name. The first type seen for a name creates the entry. Every
 * later type must repeat that attribute's ApplyToType and FreeInstanceCount, or the lookup throws.
 */
using System;
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;

internal sealed class FreeInstancesService : IService
{
    /// <summary>
    /// Keyed by AspectName; an entry keeps the first type that registered its name for as long as
    /// the service lives.
    /// </summary>
    private readonly Dictionary<string, FreeInstancesEntry> entries = new Dictionary<string, FreeInstancesEntry>();

    public FreeInstancesEntry GetFreeInstancesEntry(TypeDefDeclaration type)
    {
        CustomAttributeDeclaration attributeDeclaration = null;

        // Walks up the base-type chain and stops at the first match: for C : B where only B has
        // the attribute, the loop stops at B. If no type in the chain has it, the method returns
        // null.
        for (TypeDefDeclaration cursor = type; cursor != null; cursor = cursor.BaseTypeDef)
        {
            IType attributeType = (IType)cursor.Module.Cache.GetType(typeof(AllowFreeInstancesAttribute));
            attributeDeclaration = cursor.CustomAttributes.GetOneByType(attributeType);
            if (attributeDeclaration != null)
            {
                break;
            }
        }

        if (attributeDeclaration == null)
        {
            return null;
        }

        AllowFreeInstancesAttribute attribute = CustomAttributeHelper.ConstructRuntimeObject<AllowFreeInstancesAttribute>(attributeDeclaration);
        string aspectName = attribute.AspectName;

        FreeInstancesEntry entry;
        if (!this.entries.TryGetValue(aspectName, out entry))
        {
            // The entry records the type passed in, not the base type where the attribute was
            // found.
            entry = new FreeInstancesEntry(attribute, type);
            this.entries.Add(aspectName, entry);
        }
        else if (entry.GetAttribute().ApplyToType != attribute.ApplyToType ||
                 entry.GetAttribute().FreeInstanceCount != attribute.FreeInstanceCount)
        {
            throw new InvalidOperationException(string.Format(
                "AllowFreeInstancesAttribute applied on {0} does not match the attribute applied on {1}.", type, entry.GetTargetType()));
        }

        return entry;
    }
}
