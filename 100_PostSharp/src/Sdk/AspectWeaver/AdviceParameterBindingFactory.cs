using System.Collections.Generic;
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.CodeModel;
using System;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Base class for factories of <see cref="AdviceParameterBinding"/> instances.
    /// </summary>
    public abstract class AdviceParameterBindingFactory
    {
        /// <summary>
        /// Constructs a <see cref="AdviceParameterBindingFactory"/>.
        /// </summary>
        protected AdviceParameterBindingFactory()
        {
        }

        /// <summary>
        /// Method called when the factory is initialized.
        /// </summary>
        /// <param name="project">The containing project.</param>
        public virtual void Initialize(Project project)
        {
        }

        /// <summary>
        /// Constructs a group of advice parameters.
        /// </summary>
        /// <returns>A collection of <see cref="AdviceParameterBinding"/> mapped to the parameters of an advice.</returns>
        public abstract AdviceParameterBindingGroup CreateGroup(AdviceGroup adviceGroup);
    }

    /// <summary>
    /// Base class for representing the parameters of an advice.
    /// </summary>
    /// <remarks>
    /// Each advice has exactly one instance of <see cref="AdviceParameterBindingGroup"/>, 
    /// that aggregates all <see cref="AdviceParameterBinding"/> 
    /// mapped to its actual parameters.
    /// </remarks>
    public abstract class AdviceParameterBindingGroup
    {
        private readonly List<AdviceParameterBinding> parameters = new List<AdviceParameterBinding>();

        /// <summary>
        /// Constructs a <see cref="AdviceParameterBindingGroup"/> for a given <see cref="AdviceGroup"/>.
        /// </summary>
        /// <param name="adviceGroup">The group of advices for which the current instance represents the parameters.</param>
        protected AdviceParameterBindingGroup(AdviceParameterBindingFactory parent, AdviceGroup adviceGroup)
        {
            this.AdviceGroup = adviceGroup;
            this.Parent = parent;
        }

        /// <summary>
        /// Creates an <see cref="AdviceParameterBinding"/> for a parameter of an advice.
        /// </summary>
        /// <param name="adviceInfo">The advice.</param>
        /// <param name="parameter">The advice parameter.</param>
        /// <param name="attribute">The custom attribute associated with the parameter.</param>
        /// <returns>The new <see cref="AdviceParameterBinding"/>.</returns>
        public abstract AdviceParameterBinding CreateInstance(AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute attribute);

        /// <summary>
        /// Gets a factory of the current instance.
        /// </summary>
        public AdviceParameterBindingFactory Parent { get; private set; }

        /// <summary>
        /// The selector that this instance relates to.
        /// </summary>
        public AdviceGroup AdviceGroup { get; private set; }

        /// <summary>
        /// Gets a collection of <see cref="AdviceParameterBinding"/> representing all
        /// parameters mapped in the advice.
        /// </summary>
        public IReadOnlyList<AdviceParameterBinding> Parameters => this.parameters;

        /// <summary>
        /// Adds a new <see cref="AdviceParameterBinding"/> to the current group.
        /// </summary>
        /// <param name="parameter">The <see cref="AdviceParameterBinding"/> to add.</param>
        /// <remarks>
        /// The method may only be invoked by <see cref="AdviceParameterBindingFactory.CreateGroup"/>.
        /// </remarks>
        internal void AddParameter(AdviceParameterBinding parameter)
        {
            this.parameters.Add(parameter);
        }


        /// <summary>
        /// Method called once the group of advice parameters is created to
        /// validate its correctness.
        /// </summary>
        /// <returns>True if the group is valid, false otherwise.</returns>
        public virtual bool Validate()
        {
            foreach (var parameter in this.parameters)
            {
                if (!parameter.Validate())
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Creates the state bag for the current advice.
        /// </summary>
        /// <returns>The state bag object.</returns>
        public virtual object CreateState()
        {
            return null;
        }
    }

    /// <summary>
    /// Base class for associating advice parameters with advice methods.
    /// </summary>
    public abstract class AdviceParameterBinding
    {
        /// <summary>
        /// Gets the containing <see cref="AdviceParameterBindingGroup"/>.
        /// </summary>
        public AdviceParameterBindingGroup Parent { get; private set; }

        /// <summary>
        /// Gets the containing <see cref="AdviceInfo"/>.
        /// </summary>
        public AdviceInfo AdviceInfo { get; private set; }

        /// <summary>
        /// Gets the parameter to which the the current value is mapped.
        /// </summary>
        public PostSharp.Sdk.CodeModel.ParameterDeclaration Parameter { get; private set; }

        /// <summary>
        /// Gets the custom attribute mapped to the <see cref="Parameter"/>. 
        /// </summary>
        public AdviceParameterAttribute Attribute { get; private set; }

        /// <summary>
        /// Initializes the object instance.
        /// </summary>
        /// <param name="parent">The containing <see cref="AdviceParameterBindingGroup"/>.</param>
        /// <param name="parameter">The parameter to which the value gets mapped.</param>
        /// <param name="attribute">The custom attribute associated with the parameter.</param>
        protected AdviceParameterBinding(AdviceParameterBindingGroup parent, AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute attribute)
        {
            this.Parent = parent;
            this.AdviceInfo = adviceInfo;
            this.Parameter = parameter;
            this.Attribute = attribute;
        }

        /// <summary>
        /// Should be called by the derived implementation of <see cref="EmitLoadParameter(ref AdviceParameterBindingEmitContext)"/>
        /// to verify that the parameter is of the correct type.
        /// </summary>
        /// <param name="type">The parameter type to test.</param>
        /// <returns>True if the parameter has the specified type, false otherwise.</returns>
        /// <exception cref="PostSharp.Sdk.Extensibility.AssertionFailedException">The parameter type doesn't match.</exception>
        protected virtual bool VerifyParameterType(ITypeSignature type)
        {
            if (!this.Parameter.ParameterType.TranslateType(type.Module).IsAssignableTo(type))
                throw new AssertionFailedException();

            return true;
        }

        /// <summary>
        /// When implemented in a derived class, emits the implementation of the
        /// <see cref="AdviceParameterBinding"/> as part of the weaved code.
        /// </summary>
        /// <param name="context">An object allowing to emit advice parameters on a instance basis.</param>
        public virtual void EmitLoadParameter(ref AdviceParameterBindingEmitContext context)
        {
        }

        /// <summary>
        /// When implemented in a derived class, validates the <see cref="AdviceParameterBinding"/>.
        /// </summary>
        public virtual bool Validate()
        {
            return true;
        }

        /// <summary>
        /// Verifies if the current advice parameter can be correctly mapped into a target code sequence.
        /// </summary>
        /// <param name="context">The context object.</param>
        public virtual AdviceParameterBindingMatch MatchTargetContext(ref AdviceParameterBindingInstanceContext context)
        {
            return AdviceParameterBindingMatch.Match;
        }
    }

    /// <summary>
    /// Object passed to <see cref="AdviceParameterBinding.MatchTargetContext"/>,
    /// maintaining the context of the match.
    /// </summary>
    public struct AdviceParameterBindingInstanceContext
    {
        /// <summary>
        /// Gets the aspect weaver instance.
        /// </summary>
        public AspectWeaverInstance AspectWeaverInstance { get; private set; }

        /// <summary>
        /// Gets the code element to match with the parameter.
        /// </summary>
        public MetadataDeclaration TargetDeclaration => this.PointcutMatch.TargetDeclaration;

        public IMethodSignature MethodSignature { get; }

        /// <summary>
        /// Gets the type with which the advice parameter can be bound.
        /// </summary>
        public ITypeSignature BindingType { get; private set; }

        /// <summary>
        /// Gets the <see cref="GenericConstraintCollector"/>, or <b>null</b> if it is not available.
        /// </summary>
        public GenericConstraintCollector GenericConstraintCollector { get; private set; }

        /// <summary>
        /// Gets the parameters and other context information about the current match.
        /// </summary>
        public PointcutMatch PointcutMatch { get; private set; }

        internal AdviceParameterBindingInstanceContext(AspectWeaverInstance aspectWeaverInstance, MethodDefDeclaration adviceMethod, PointcutMatch pointcutMatch, IMethodSignature methodSignature, ITypeSignature bindingType = null)
        {
            this = default;
            this.BindingType = bindingType;
            this.AspectWeaverInstance = aspectWeaverInstance;
            this.PointcutMatch = pointcutMatch;
            this.MethodSignature = methodSignature;

            if (adviceMethod.GenericParameters.Count > 0)
            {
                this.GenericConstraintCollector = new GenericConstraintCollector();
            }
        }
  
        /// <summary>
        /// Called in <see cref="AdviceParameterBinding.MatchTargetContext"/> to verify
        /// that the advice parameter's type matches the type of a target target parameter.
        /// </summary>
        /// <param name="parameter">The target parameter whose type has to be validated.</param>
        /// <param name="requiredType">The type whose assignability has to be tested against
        /// <paramref name="parameter"/>.</param>
        /// <param name="genericMap">The generic map.</param>
        /// <returns>True if the target parameter is of the required type, false if it's not the case and
        /// <see cref="PointcutMatch.SkipOnInvalidTargetSignature"/> is <c>true</c>.</returns>
        /// <exception cref="PostSharp.Sdk.Extensibility.AssertionFailedException">The type is not
        /// assignable and <see cref="PointcutMatch.SkipOnInvalidTargetSignature"/> is <c>false</c>.</exception>
        public bool RequireParameterType(ParameterDeclaration parameter, ITypeSignature requiredType,
            GenericMap genericMap)
        {
            ITypeSignature targetParameterType = parameter.ParameterType
                .GetNakedType(TypeNakingOptions.IgnoreManagedPointers);

            // The target type, with generic parameters mapped in the generic context of the declaring method.
            ITypeSignature translatedTargetParameterType = targetParameterType.MapGenericArguments(parameter.DeclaringMethod.GetGenericContext(GenericContextOptions.None)).TranslateType(requiredType.Module);

            bool constraintsSuccessfullyApplied;
            if (((ITypeSignature)parameter.ParameterType).IsByRef())
            {
                // We don't use IsAssignable here, because ByRef types are not covariant.

                if (this.GenericConstraintCollector != null)
                {
                    constraintsSuccessfullyApplied = this.GenericConstraintCollector.AddEqualTypeConstraints(requiredType, translatedTargetParameterType, genericMap);
                }
                else
                {
                    constraintsSuccessfullyApplied = requiredType.Equals(translatedTargetParameterType);
                }
            }
            else
            {
                if (this.GenericConstraintCollector != null)
                {
                    constraintsSuccessfullyApplied = this.GenericConstraintCollector.AddDerivedTypeConstraints(
                        translatedTargetParameterType,
                        requiredType,
                        genericMap);
                }
                else
                {
                    constraintsSuccessfullyApplied = requiredType.IsAssignableTo(translatedTargetParameterType,
                        genericMap);
                }
            }


            if (!constraintsSuccessfullyApplied)
            {
                if (!this.PointcutMatch.SkipOnInvalidTargetSignature)
                    throw new AssertionFailedException();
                else
                    return false;
            }
            else
            {
                return true;
            }
        }
    }

    /// <summary>
    /// An object passed to <see cref="AdviceParameterBinding.EmitLoadParameter"/>
    /// and containing the state and object mappings that help
    /// to produce weaved code.
    /// </summary>
    public struct AdviceParameterBindingEmitContext
    {
        /// <summary>
        /// Gets field referencing the object to which the method is being matched.
        /// May be null if there is no targeting field.
        /// </summary>
        public IField BindingField { get; set; }

        /// <summary>
        /// Gets the <see cref="AspectWeaverInstance"/> being used to produce weaved code.
        /// </summary>
        public AspectWeaverInstance AspectWeaverInstance { get; set; }

        /// <summary>
        /// Gets the original target declaration.
        /// </summary>
        public MetadataDeclaration OriginalTargetDeclaration { get; set; }

        /// <summary>
        /// Gets the new target declaration.
        /// </summary>
        public MetadataDeclaration TargetDeclaration { get; set; }

        /// <summary>
        /// Gets the <see cref="InstructionWriter"/> used to produce weaved code.
        /// </summary>
        public InstructionWriter InstructionWriter { get; set; }

        /// <summary>
        /// Gets the <see cref="AspectInfrastructure.MethodMappingWriter"/>.
        /// </summary>
        public AspectInfrastructure.MethodMappingWriter MethodMappingWriter { get; set; }


        /// <summary>
        /// Gets the <see cref="AspectInfrastructure.StateMachineTransformationContext"/>.
        /// </summary>
        public AspectInfrastructure.StateMachineTransformationContext StateMachineTransformationContext { get; set; }

        /// <summary>
        /// Gets the state associated with the parameter, such as created by 
        /// <see cref="AdviceParameterBindingGroup.CreateState"/>.
        /// </summary>
        public object State { get; set; }
    }

    internal struct AdviceParameterBindingStateBag
    {
        private readonly Dictionary<Type, object> state;

        internal AdviceParameterBindingStateBag(Dictionary<Type, object> state)
        {
            this.state = state;
        }

        public object GetState<T>()
            where T : AdviceParameterAttribute
        {
            state.TryGetValue(typeof(T), out var value);
            return value;
        }

        public void EmitLoadParameters(AdviceInfo adviceInfo, AdviceParameterBindingEmitContext context)
        {
            if (adviceInfo == null || !adviceInfo.HasParameter)
                return;

            foreach (AdviceParameterBinding parameter in adviceInfo.GetParameters())
            {
                if (parameter == null)
                    continue;

                object state = null;
                this.state?.TryGetValue(parameter.Attribute.GetType(), out state);
                context.State = state;
                parameter.EmitLoadParameter(ref context);
            }
        }
    }
}
