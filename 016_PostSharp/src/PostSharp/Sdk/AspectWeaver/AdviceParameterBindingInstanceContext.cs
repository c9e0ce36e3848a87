using System;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Represents the context of <see cref="AdviceParameterBinding"/> validation. This struct
    /// is embedded in <see cref="AdviceInstance"/> object.
    /// </summary>
    public struct AdviceParameterBindingInstanceContext
    {
        /// <summary>
        /// Gets an <see cref="AspectWeaverInstance"/> that contains the current <see cref="AdviceInstance"/>.
        /// </summary>
        public AspectWeaverInstance AspectWeaverInstance { get; private set; }
        
        /// <summary>
        /// Gets the <see cref="MetadataDeclaration"/> currently being woven. This might not be the
        /// actual target of the weaving but a temporary method replacing any non-method 
        /// declaration (e.g. a synthetic method used to compile the value of a field).
        /// </summary>
        public MetadataDeclaration TargetDeclaration { get; private set; }
        
        /// <summary>
        /// Gets the <see cref="MethodMapping"/> of the advice currently being woven.
        /// </summary>
        public MethodMapping MethodMapping { get; private set; }

        /// <summary>
        /// Gets the type of the parameter of the advice method being woven (the no-naked type).
        /// </summary>
        public ITypeSignature BindingType { get; private set; }

        /// <summary>
        /// Collects type constraints induced in open generic parameters by the use of advice
        /// method arguments. This collector is initialized only when the advice method is generic
        /// on method level.
        /// </summary>
        public GenericConstraintCollector GenericConstraintCollector { get; private set; }

        internal AdviceParameterBindingInstanceContext(
            AspectWeaverInstance aspectWeaverInstance,
            MetadataDeclaration targetDeclaration,
            MethodMapping methodMapping,
            MethodDefDeclaration adviceMethod,
            ITypeSignature bindingType = null)
            : this()
        {
            this.BindingType = bindingType;
            this.AspectWeaverInstance = aspectWeaverInstance;
            this.TargetDeclaration = targetDeclaration;
            this.MethodMapping = methodMapping;

            if (adviceMethod.GenericParameters.Count > 0)
            {
                this.GenericConstraintCollector = new GenericConstraintCollector();
            }
        }

        /// <summary>
        /// Ensures that the current <see cref="AdviceParameterBinding"/> can be assigned to a specified parameter
        /// of generic type.
        /// </summary>
        public bool RequireParameterType(ParameterDeclaration parameter, ITypeSignature requiredType, GenericMap genericMap)
        {
            // Get the naked type of the parameter (no ref) of the advice method. TranslateType is required
            // because the parameter type of the advice in a generic type may be ArrayType<TGeneric> and
            // the naked type ArrayType<TGeneric> that differ from the GenericInstance<ArrayType,TGeneric>
            // when GenericConstraintCollector != null
            ITypeSignature adviceParameterType = parameter.ParameterType.GetNakedType(TypeNakingOptions.IgnoreManagedPointers)
                .MapGenericArguments(parameter.DeclaringMethod.GetGenericContext(GenericContextOptions.None))
                .TranslateType(requiredType.Module);

            bool result;

            // The advice wants a ref argument.
            // ReSharper disable once PossibleNullReferenceException
            if ((bool)parameter.ParameterType.BelongsToClassification(TypeClassifications.ManagedPointer))
            {
                // If we are in a non-typical context, accumulate constraints.
                if (this.GenericConstraintCollector != null)
                {
                    result = GenericConstraintCollector.AddEqualTypeConstraints(requiredType, adviceParameterType, genericMap);
                }
                else
                {
                    result = requiredType.Equals(adviceParameterType);
                }
            }
            // The advice wants a value argument.
            // If we are in a non-typical context, perform generic constraint collection.
            else if (GenericConstraintCollector != null)
            {
                result = this.GenericConstraintCollector.AddDerivedTypeConstraints(adviceParameterType, requiredType, genericMap);
            }
            else
            {
                result = TypeSignatureExtensions.IsAssignableTo(requiredType, adviceParameterType, genericMap);
            }

            if (!result)
            {
                throw new AssertionFailedException();
            }

            return true;
        }
    }
}
