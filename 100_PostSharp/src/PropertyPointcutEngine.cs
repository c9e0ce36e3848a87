/*
 * Selects the methods and properties whose name and ordered argument-type list equal values taken
 * from a pointcut declaration. Initialize reads the name and a Type array from the declaration's
 * first two constructor arguments and resolves each type in the module. It must run before
 * EvaluatePointcut, which reads those fields. EvaluatePointcut collects candidates from the target
 * element and yields the matches lazily.
 */
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class PropertyPointcutEngine : IPointcutEngine
{
    private ModuleDeclaration module;
    private string name;
    private ITypeSignature[] argumentTypes;

    public bool Initialize(
        PostSharp.Sdk.AspectWeaver.AspectWeaver aspectWeaver,
        IAnnotationInstance declaration,
        AdviceInfo adviceInfo,
        MulticastTargets validTargets,
        MulticastAttributes inheritanceAttribute)
    {
        this.module = aspectWeaver.Module;

        // Scan member name.
        this.name = (string)(declaration.Value.ConstructorArguments[0].Value.GetRuntimeValue());

        // Scan type arguments.
        Type[] argumentTypes = (Type[])declaration.Value.ConstructorArguments[1].Value.GetRuntimeValue();
        // The resolved types keep their given order, because both comparisons below are
        // positional.
        this.argumentTypes = argumentTypes.Select(a => aspectWeaver.Module.FindType(a)).ToArray();

        return true;
    }

    public IEnumerable<PointcutMatch> EvaluatePointcut(AspectWeaverInstance aspectWeaverInstance)
    {
        IType declaringType = aspectWeaverInstance.TargetElement as IType;

        // Both candidate sets start empty, so a target element of any other kind yields no match.
        IEnumerable<MethodDefDeclaration> methods = EmptyArray<MethodDefDeclaration>.GetInstance();
        IEnumerable<PropertyDeclaration> props = EmptyArray<PropertyDeclaration>.GetInstance();

        // The target element must be either an IType, an IMethod or a PropertyDeclaration.
        if (declaringType != null)
        {
            // A type target is reduced to its definition, making all of its declared methods and
            // properties candidates.
            TypeDefDeclaration typeDef = declaringType.GetTypeDefinition(BindingOptions.Default);
            methods = typeDef.Methods;
            props = typeDef.Properties;
        }
        else if (aspectWeaverInstance.TargetElement is IMethod method)
        {
            methods = new Singleton< MethodDefDeclaration >(method.GetMethodDefinition());
        }
        else if (aspectWeaverInstance.TargetElement is PropertyDeclaration property)
        {
            props = new Singleton<PropertyDeclaration>(property);
        }

        foreach (MethodDefDeclaration methodBase in methods)
        {
            if (this.name != methodBase.Name)
            {
                continue;
            }

            // Each parameter type is stripped of managed pointers, so ref and out parameters match
            // their element type, and a generic instance is reduced to its generic definition;
            // count and order must match exactly.
            if (!Enumerable.SequenceEqual(this.argumentTypes, methodBase.Parameters.Select(param => param.ParameterType.GetNakedType(TypeNakingOptions.IgnoreManagedPointers)).Select(p => p is GenericTypeInstanceTypeSignature gen ? gen.GenericDefinition : p).ToArray()))
            {
                continue;
            }
            
            yield return methodBase;
        }

        foreach (PropertyDeclaration property in props)
        {
            if (this.name != property.Name)
            {
                continue;
            }

            // Property parameters are compared as they stand, without the normalization applied to
            // methods.
            if (!Enumerable.SequenceEqual(this.argumentTypes, property.Parameters))
            {
                continue;
            }

            yield return property;
        }
    }
}
