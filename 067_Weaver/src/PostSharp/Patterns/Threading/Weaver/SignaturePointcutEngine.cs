/*
 * Selects the members an aspect applies to by matching a name and an ordered list of parameter
 * types read from a pointcut annotation. Initialize stores the name and resolves each annotation
 * type into a signature of the current module. EvaluatePointcut reads those fields, so it must run
 * after Initialize; it gathers candidate methods and properties from the target element and yields
 * those that match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;

namespace PostSharp.Patterns.Threading.Weaver
{
    internal sealed class SignaturePointcutEngine : IPointcutEngine
    {
        private ModuleDeclaration module;

        private string memberName;

        private ITypeSignature[] memberParameterTypes;

        #region IPointcutEngine Members

        public void Initialize(AspectWeaver aspectWeaver, IAnnotationInstance pointcutAnnotation, MulticastTargets validTargets, MulticastAttributes validAttributes)
        {
            this.module = aspectWeaver.Module;

            // The first constructor argument holds the member name and the second a Type array, in
            // the order the parameters must appear.
            this.memberName = (string) pointcutAnnotation.Value.ConstructorArguments[0].Value.GetRuntimeValue();
            this.memberParameterTypes =
                ((Type[])pointcutAnnotation.Value.ConstructorArguments[1].Value.GetRuntimeValue())
                .Select(t=>this.module.FindType(t))
                .ToArray();
        }

        public IEnumerable<MetadataDeclaration> EvaluatePointcut(AspectWeaverInstance aspectWeaverInstance)
        {
            // Empty defaults mean a target that is not a type, method or property yields nothing.
            IEnumerable<MethodDefDeclaration> methods = EmptyArray<MethodDefDeclaration>.GetInstance();
            IEnumerable<PropertyDeclaration> properties = EmptyArray<PropertyDeclaration>.GetInstance();

            // A type target contributes all its methods and properties as candidates.
            IType type = aspectWeaverInstance.TargetElement as IType;
            if (type != null)
            {
                TypeDefDeclaration typeDef = type.GetTypeDefinition();

                methods = typeDef.Methods;
                properties = typeDef.Properties;
            }
            else
            {
                IMethod method = aspectWeaverInstance.TargetElement as IMethod;
                if (method != null)
                {
                    methods = new Singleton<MethodDefDeclaration>(method.GetMethodDefinition());
                }
                else
                {
                    PropertyDeclaration property = aspectWeaverInstance.TargetElement as PropertyDeclaration;
                    if ( property != null )
                    {
                        properties = new Singleton<PropertyDeclaration>(property);
                    }
                }
            }

            foreach (MethodDefDeclaration method in methods)
            {
                if (memberName == method.Name )
                {
                    // Parameter types are stripped to their naked form and generic instances are
                    // reduced to their definition, so a List<int> parameter matches
                    // typeof(List<>). SequenceEqual also requires equal count and order, so a
                    // parameterless method matches only an empty array.
                    if ( memberParameterTypes.SequenceEqual(method.Parameters.Select(p=>p.ParameterType.GetNakedType( TypeNakingOptions.IgnoreAll ))
                        .Select(t=>((t is GenericTypeInstanceTypeSignature) ? ((GenericTypeInstanceTypeSignature)t).GenericDefinition : t)).ToArray() ) )
                    {
                        yield return method;
                    }
                }
            }

            foreach (PropertyDeclaration property in properties)
            {
                // Properties must match on both name and parameter sequence.
                if (memberName == property.Name &&
                    memberParameterTypes.SequenceEqual(property.Parameters))
                {
                    yield return property;
                }
            }
        }

        #endregion
    }
}
