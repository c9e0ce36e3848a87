/*
 * Picks, from the methods declared on the aspect's target type, those whose name equals the
 * pointcut's method name, and can also filter them by parameter count. Initialize must run first.
 * It builds the pointcut object from the annotation and, when parameter-count matching is on,
 * derives the required count from the advice method's parameters. EvaluatePointcut then lazily
 * yields each method that passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Sdk.CodeModel;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.AspectWeaver.PointcutEngines
{
    sealed class MatchPointcutEngine : IPointcutEngine
    {
        private MatchPointcut pointcut;
        /// <summary>
        /// A value of -1 turns off the count filter; it stays -1 when MatchParameterCount is false
        /// or no advice parameter carries an ArgumentAttribute.
        /// </summary>
        private int parameterCount = -1;

        public IEnumerable<PointcutMatch> EvaluatePointcut( AspectWeaverInstance aspectWeaverInstance )
        {
            IType targetType = (IType) aspectWeaverInstance.TargetElement;
            TypeDefDeclaration targetTypeDef = targetType.GetTypeDefinition();

            foreach ( MethodDefDeclaration method in targetTypeDef.Methods.GetByName( this.pointcut.MethodName ) )
            {
                // Only methods with exactly the derived number of parameters pass; for example, a
                // derived count of 3 skips a two-parameter overload of the same name.
                if ( this.parameterCount >= 0 && method.Parameters.Count != this.parameterCount )
                    continue;

                yield return new PointcutMatch( method, true );
            }
        }

        #region Pointcut members

        public bool Initialize(AspectWeaver aspectWeaver, IAnnotationInstance pointcutAnnotation, AdviceInfo advice, 
            MulticastTargets validTargets, MulticastAttributes validAttributes)
        {
            this.pointcut = CustomAttributeHelper.ConstructRuntimeObject<MatchPointcut>( pointcutAnnotation.Value );

            if (this.pointcut.MatchParameterCount)
            {
                MethodDefDeclaration adviceMethod = (MethodDefDeclaration)advice.TargetElement;
                ModuleDeclaration module = adviceMethod.Module;
                IType argumentAttributeType = (IType)module.Cache.GetType(typeof(ArgumentAttribute));
                foreach (ParameterDeclaration parameter in adviceMethod.Parameters)
                {
                    CustomAttributeDeclaration argumentAttribute = parameter.CustomAttributes.GetOneByType(argumentAttributeType);
                    // The attribute's first constructor argument is a zero-based index, so the
                    // count is the highest index plus one; for example, indices 0 and 2 give
                    // Max(-1, 1, 3) = 3.
                    if (argumentAttribute != null)
                        this.parameterCount = Math.Max(this.parameterCount, (int)argumentAttribute.ConstructorArguments[0].Value.Value + 1);
                }

               
            }

            return true;
        }

        #endregion
    }
}
