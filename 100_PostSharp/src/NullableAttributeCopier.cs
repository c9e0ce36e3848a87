/*
 * Copies C# nullable-annotation metadata from one member to another so the target keeps the
 * source's nullability. It first copies every NullableAttribute and NullableContextAttribute found
 * directly on the source, translated into the target's module. If the source had none, it compares
 * the nearest NullableContextAttribute of each side's declaring type, walking out through
 * enclosing types. When those context flags differ, it adds a context attribute to the target so
 * that its effective default matches the source's. If the target type has no context anywhere in
 * its nesting chain, nothing is copied.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.ObjectModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;

internal static class NullableAttributeCopier
{
    private const string NullableAttributeTypeName = "System.Runtime.CompilerServices.NullableAttribute";
    private const string NullableContextAttributeTypeName = "System.Runtime.CompilerServices.NullableContextAttribute";

    /// <summary>
    /// Copies from the method behind a generic method reference, with original false, so the
    /// attribute is translated directly rather than through NullableAttributeFactory.GetOriginal.
    /// </summary>
    public static void CopyNullableAttributesToMethod( GenericMethodReference genericMethod,
        MethodDefDeclaration targetMethod )
    {
        CopyNullableAttributes<MethodDefDeclaration>( genericMethod.Method, false, targetMethod );
    }

    /// <summary>
    /// Used for override pairs; original true routes context copies through
    /// NullableAttributeFactory.GetOriginal before translation.
    /// </summary>
    public static void CopyNullableAttributesFrom<TMetadata>( TMetadata overridenElement,
        TMetadata overridingElement ) where TMetadata : MetadataDeclaration, IMember
    {
        CopyNullableAttributes( overridenElement, true, overridingElement );
    }

    public static CustomAttributeDeclaration TranslateNullableContext( CustomAttributeDeclaration customAttribute,
        TypeDefDeclaration type )
    {
        var nullabilityContext = GetNullabilityContextAttribute( type );

        // The context's own module is the translation target, so a context on an enclosing type
        // supplies the module.
        return AttributeTranslator.TranslateAttribute( customAttribute, nullabilityContext!.Module );
    }

    private static void CopyNullableAttributes<TMetadata>( TMetadata overridenElement, bool original,
        TMetadata overridingElement ) where TMetadata : MetadataDeclaration, IMember
    {
        // The target's context module is both the gate and the translation target; a null module
        // ends the copy before anything is added.
        var targetModule = GetNullabilityContextAttribute( overridingElement.ParentType )?.Module;

        if (targetModule == null)
        {
            return;
        }

        CopyAttributes( overridenElement, overridingElement, targetModule );
        // Element-level attributes, now also on the target, already state nullability, so no
        // context attribute needs adding.
        var hasNullabilityAttributes = CheckNullabilityAttributes( overridenElement );

        if (hasNullabilityAttributes)
        {
            return;
        }

        var elementNullabilityContext = GetNullabilityContextAttribute( overridenElement.DeclaringType );
        var overridingContext = GetNullabilityContextAttribute( overridingElement.DeclaringType );

        // Matching context flags mean the target already inherits the same default.
        if ( FlagsMatch( elementNullabilityContext, overridingContext ) )
        {
            return;
        }

        CustomAttributeDeclaration? newAttribute;

        if ( elementNullabilityContext != null )
        {
            newAttribute = CopyCustomAttribute( elementNullabilityContext, original, overridingElement.Module,
                targetModule );
        }
        else
        {
            // Reaching here means the source has no context and therefore reads as flag 0. Equal
            // flags would have returned earlier, so the target's context is non-null. Its copy is
            // forced to 0 so the target matches the source.
            newAttribute = CopyCustomAttribute( overridingContext!, original, overridingElement.Module,
                targetModule );

            newAttribute.ConstructorArguments[0].Value.Set( SerializationTypes.IntrinsicSerializationType.GetInstance( overridingElement.Module, IntrinsicType.Byte ), (byte)0 );
        }

        if ( newAttribute == null )
        {
            return;
        }
        
        overridingElement.CustomAttributes.Add( newAttribute );
    }

    private static void CopyAttributes<TMetadata>( TMetadata overridenElement, TMetadata overridingElement,
        ModuleDeclaration targetModule ) where TMetadata : MetadataDeclaration, IMember
    {
        foreach ( var customAttribute in overridenElement.CustomAttributes )
        {
            if ( IsNullableAttribute( customAttribute ) )
            {
                overridingElement.CustomAttributes.Add( AttributeTranslator.TranslateAttribute( customAttribute, targetModule ).Translate(overridingElement.Module) );
            }
        }
    }

    public static bool HasNoNullableContext( IType type )
    {
        return GetNullabilityContextAttribute( type ) == null;
    }

    /// <summary>
    /// Searches the type itself, then each enclosing type outward; the nearest context wins. A
    /// nested type without one reports its outer type's.
    /// </summary>
    private static CustomAttributeDeclaration? GetNullabilityContextAttribute( IType type )
    {
        var cache = type.CustomAttributes.GetOneByType(
            NullableContextAttributeTypeName );

        if ( cache != null )
        {
            return cache;
        }
        else if ( type.DeclaringType != null )
        {
            return GetNullabilityContextAttribute( type.DeclaringType );
        }

        return null;
    }

    private static bool FlagsMatch( CustomAttributeDeclaration? originalNullabilityContext,
        CustomAttributeDeclaration? elementNullabilityContext )
    {
        var nullabilityContextFlag = originalNullabilityContext == null ? (byte)0 : ReadFirstArgument( originalNullabilityContext );
        var existingNullabilityContextFlag =
            elementNullabilityContext == null ? (byte)0 : ReadFirstArgument( elementNullabilityContext );

        // An absent context counts as 0, so two missing contexts match. For example, flags 1 and 1
        // match, 1 and 2 do not. 5 is what ReadFirstArgument returns for an unreadable value, so
        // two unreadable contexts never count as matching.
        return nullabilityContextFlag == existingNullabilityContextFlag && nullabilityContextFlag != 5;
    }

    /// <summary>
    /// Returns 5 when there are no constructor arguments or the first is not a byte.
    /// </summary>
    private static byte ReadFirstArgument( CustomAttributeDeclaration nullabilityContextAttribute )
    {
        if (nullabilityContextAttribute.ConstructorArguments.Count == 0)
        {
            return 5;
        }

        var value = nullabilityContextAttribute.ConstructorArguments[0].Value.Value;

        if (value is byte byteValue)
        {
            return byteValue;
        }

        return 5;
    }

    private static CustomAttributeDeclaration CopyCustomAttribute( CustomAttributeDeclaration customAttribute,
        bool original, ModuleDeclaration overriderModule, ModuleDeclaration contextModule )
    {
        if ( original )
        {
            // For overrides, the attribute returned by NullableAttributeFactory.GetOriginal is
            // translated into the context module first and then into the overrider's module.
            var overridingAttribute = NullableAttributeFactory.GetOriginal( customAttribute );
            var translated = AttributeTranslator.TranslateAttribute( overridingAttribute, contextModule );

            return translated.Translate(overriderModule);
        }
        else
        {
            return AttributeTranslator.TranslateAttribute( customAttribute, overriderModule ).Translate( overriderModule );
        }
    }

    private static bool CheckNullabilityAttributes( MetadataDeclaration metadata )
    {
        foreach ( var attribute in metadata.CustomAttributes)
        {
            if ( IsNullableAttribute( attribute ) )
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsNullableAttribute( CustomAttributeDeclaration customAttribute )
    {
        // Compares the declaring type's Name against full names; both attribute kinds are copied.
        return customAttribute.Constructor.DeclaringType.Name == NullableAttributeTypeName ||
               customAttribute.Constructor.DeclaringType.Name == NullableContextAttributeTypeName;
    }
}
