using System;
using System.Collections.Generic;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Serialization;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Defines information about an advice.
    /// </summary>
    /// <remarks>
    /// Instances of this class are created by the current <see cref="AspectWeaver"/>. 
    /// They are cached and reused so that calling multiple times <see cref="AdviceRepositoryService.GetAdviceInfo"/> 
    /// with the same attribute yields same instances.
    /// </remarks>
    /// <seealso cref="AdviceRepositoryService"/>
    public sealed class AdviceInfo
    {
        private readonly MetadataDeclaration targetElement;
        private AdviceParameterBinding[] parameters;
        private MultiDictionary<Type, AdviceParameterBinding> parametersByType;
        private SymJoinPointAttributes symJoinPointAttributes;

        /// <summary>
        /// Initializes the current <see cref="AdviceInfo"/> instance to represent
        /// an advice specified by a custom attribute.
        /// </summary>
        /// <param name="annotationInstance">The custom attribute.</param>
        /// <param name="genericContext">The generic context in which the advice
        /// is instanced.</param>
        public AdviceInfo(IAnnotationInstance annotationInstance, GenericMap genericContext)
        {
            this.Annotation = annotationInstance;
            this.GenericContext = genericContext;
            this.AdviceType = annotationInstance.Value.Constructor.DeclaringType;
        }

        internal AdviceInfo(AdviceInstance adviceInstance, MetadataDeclaration targetElement, GenericMap genericContext, ModuleDeclaration module)
        {
            this.GenericContext = genericContext;
            this.targetElement = targetElement;
            this.AdviceInstance = adviceInstance;
            this.AdviceType = module.FindType(adviceInstance.GetType());
        }

        internal void Initialize(AspectWeaver aspectWeaver, int? defaultLinesOfCodeAvoided)
        {
            this.symJoinPointAttributes = default;

            if (this.Annotation != null)
            {
                MemberValuePair descriptionArgument = this.Annotation.Value.NamedArguments["Description"];
                if (descriptionArgument != null)
                    this.symJoinPointAttributes.Description = (string) descriptionArgument.Value.Value;

                MemberValuePair linesOfCodeAvoided = this.Annotation.Value.NamedArguments["LinesOfCodeAvoided"];
                if (linesOfCodeAvoided != null)
                    this.symJoinPointAttributes.LinesOfCodeAvoided = (int) linesOfCodeAvoided.Value.Value;
            }
            else
            {
                this.symJoinPointAttributes.Description = this.AdviceInstance.Description;
                this.symJoinPointAttributes.LinesOfCodeAvoided = this.AdviceInstance.LinesOfCodeAvoided;
            }

            if (this.symJoinPointAttributes.LinesOfCodeAvoided == null)
            {
                if (defaultLinesOfCodeAvoided != null)
                {
                    this.symJoinPointAttributes.LinesOfCodeAvoided = defaultLinesOfCodeAvoided;
                    return;
                }

                if (this.TargetElement is MethodDefDeclaration method && method.HasBody)
                {
                    this.symJoinPointAttributes.LinesOfCodeAvoided =
                        aspectWeaver.GetImplicitLinesOfCodeAvoidedByAdvice(method);
                }
            }
        }


        /// <summary>
        /// Gets the advice instance. The <see cref="AdviceInstance"/> property is null in 
        /// aspects defined using the attribute-based aspect model, and is only non-null
        /// when the instance-based aspect model is used.
        /// </summary>
        public AdviceInstance AdviceInstance { get; private set; }

        /// <summary>
        /// Gets the custom attribute representing the current advice.
        /// </summary>
        public IAnnotationInstance Annotation { get; private set; }

        /// <summary>
        /// Gets the generic context of the type in which the advice method is.
        /// </summary>
        public GenericMap GenericContext { get; private set; }

        /// <summary>
        /// Gets a <see cref="MetadataDeclaration"/> representing the element to which the
        /// current custom attribute has been declared. Provided for documentation
        /// purposes. It may not necessary refer to the actual point where the advice is applied.
        /// </summary>
        public MetadataDeclaration TargetElement
        {
            get
            {
                if (this.AdviceInstance == null)
                    return this.Annotation.TargetElement;
                else
                    return targetElement;
            }
        }


        /// <summary>
        /// The <see cref="ITypeSignature"/> object which defines the advice.
        /// </summary>
        public ITypeSignature AdviceType { get; private set; }

        internal string AdviceName
        {
            get
            {
                if (this.Annotation != null)
                    return this.Annotation.Value.Constructor.DeclaringType.Name;
                else
                    return this.AdviceInstance.GetType().FullName;
            }
        }

        internal SymJoinPointAttributes SymAttributes => this.symJoinPointAttributes;

        internal void AddParameter(AdviceParameterBinding parameter)
        {
            if (parametersByType == null)
            {
                parametersByType = new MultiDictionary<Type, AdviceParameterBinding>();
                parameters = new AdviceParameterBinding[4];
            }

            this.parametersByType.Add(parameter.Attribute.GetType(), parameter);

            int index = parameter.Parameter.Ordinal;
            if (this.parameters.Length <= index)
            {
                Array.Resize(ref this.parameters, index * 2);
            }

            this.parameters[index] = parameter;
        }

        /// <summary>
        /// Returns the list of parameters associated with the advice.
        /// </summary>
        /// <returns>An array of <see cref="AdviceParameterBinding"/> corresponding to the advice parameters,
        /// whose <see cref="AdviceParameterBinding.Parameter"/> property is the declaration of the advice formal parameter.
        /// The array may contain uninitialized <b>null</b> values, for instance to represent parameters that have
        /// special casing such as being passed by reference or being generic type parameters.
        /// </returns>
        public AdviceParameterBinding[] GetParameters()
        {

            return this.parameters;
        }

        /// <summary>
        /// Gets the first parameter of the specified type.
        /// </summary>
        /// <param name="type">The attribute type.</param>
        /// <returns>The first parameter of that type, or <b>null</b> if there are no such parameter.</returns>
        public AdviceParameterBinding GetFirstParameter(Type type)
        {
            if (!this.HasParameter)
                return null;

            if (!this.parametersByType.InternalTryGetValue(type, out var entry))
                return null;

            return entry.Items[0];
        }


        /// <summary>
        /// Gets the parameter at the specified index.
        /// </summary>
        /// <param name="index">The parameter index.</param>
        /// <returns>The parameter or <b>null</b> if the parameter is not initialized or if <paramref name="index"/> points to an outbound index.</returns>
        public AdviceParameterBinding GetParameter(int index)
        {
            if (!this.HasParameter || index < 0 || index >= this.parameters.Length)
                return null;
            
            return this.parameters[index];
        }

        /// <summary>
        /// Returns the list of parameters associated with the advice in
        /// an advice of the specified type.
        /// </summary>
        /// <returns>An array of <see cref="AdviceParameterBinding"/>.
        /// The ordering of the array matches the order in which the
        /// attributes were declared.    
        /// </returns>
        public AdviceParameterBinding[] GetParameters(Type attributeType)
        {
            if (!this.HasParameter)
                return EmptyArray<AdviceParameterBinding>.GetInstance();

            return this.parametersByType.GetArrayByKey(attributeType);
        }

        /// <summary>
        /// Returns an enumerator of all parameter types.
        /// </summary>
        public ICollection<Type> GetParameterTypes()
        {
            if (!this.HasParameter)
                return EmptyArray<Type>.GetInstance();
            else
                return this.parametersByType.Keys;
        }


        /// <summary>
        /// Gets a value indicating whether the current advice uses advice parameters.
        /// </summary>
        public bool HasParameter => this.parametersByType != null;
    }
}
