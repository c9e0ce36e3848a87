/*
 * Matches methods and properties by name and parameter types. Initialize reads the name and a
 * Type[] from the annotation's first two constructor arguments and resolves each type in the
 * module. EvaluatePointcut picks its candidates from the target element: all methods and
 * properties of a target type, only the definition of a target method, or only a target property.
 * It then yields each candidate whose name and parameter list both match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;

namespace PostSharp.Sdk.AspectWeaver.PointcutEngines
{
    sealed class SignaturePointcutEngine : IPointcutEngine
    {
        private ModuleDeclaration module;
        private string memberName;
        private ITypeSignature[] memberParameterTypes;
        #region Pointcut members

        public bool Initialize(AspectWeaver aspectWeaver, IAnnotationInstance pointcutAnnotation, AdviceInfo advice, MulticastTargets validTargets, MulticastAttributes validAttributes)
        {
            this.module = aspectWeaver.Module;
            this.memberName = (string) pointcutAnnotation.Value.ConstructorArguments[0].Value.GetRuntimeValue();
            this.memberParameterTypes = ((Type[])pointcutAnnotation.Value.ConstructorArguments[1].Value.GetRuntimeValue()).Select(
                (t) => aspectWeaver.Module.FindType(t)).ToArray();
            return true;
        }

        public IEnumerable<PointcutMatch> EvaluatePointcut(AspectWeaverInstance aspectWeaverInstance)
        {
            // Enumerate methods depending on what the advice can apply to.
            IEnumerable<MethodDefDeclaration> methods = EmptyArray<MethodDefDeclaration>.GetInstance();
            IEnumerable<PropertyDeclaration> properties = EmptyArray<PropertyDeclaration>.GetInstance();

            IType targetType = aspectWeaverInstance.TargetElement as IType;
            if (targetType != null)
            {
                TypeDefDeclaration targetTypeDef = targetType.GetTypeDefinition();
                methods = targetTypeDef.Methods;
                properties = targetTypeDef.Properties;
            }
            else
            {
                IMethod method = aspectWeaverInstance.TargetElement as IMethod;
                if (method != null)
                {
                    // A method target is reduced to its definition, which is the only method
                    // checked.
                    methods = new Singleton<MethodDefDeclaration>(method.GetMethodDefinition());
                }
                else
                {
                    PropertyDeclaration property = aspectWeaverInstance.TargetElement as PropertyDeclaration;
                    if (property != null)
                        properties = new Singleton<PropertyDeclaration>(property);
                }
            }

            foreach ( MethodDefDeclaration method in methods )
            {
                if ( this.memberName != method.Name )
                    continue;

                // Parameter types are compared in order and in number, with managed pointers
                // ignored and a generic instance replaced by its generic definition. For example,
                // a parameter of type List<int> matches an entry resolved from typeof(List<>).
                if ( !this.memberParameterTypes.SequenceEqual( method.Parameters.Select( p => p.ParameterType.GetNakedType(TypeNakingOptions.IgnoreManagedPointers) ).Select(t => (t as GenericTypeInstanceTypeSignature)?.GenericDefinition ?? t)) ) 
                    continue;
                yield return method;
            }

            foreach ( PropertyDeclaration property in properties )
            {
                if (this.memberName != property.Name)
                    continue;

                if (!this.memberParameterTypes.SequenceEqual(property.Parameters))
                    continue;
                yield return property;
            }
        }

        #endregion
    }
}
