using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.MethodBodyWrapping;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.WeavingSymbols;
using OpCode = PostSharp.Sdk.CodeModel.OpCode;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Base class for transformation instances that wrap a method body.
    /// </summary>
  public abstract class MethodBodyWrappingTransformationInstance : MethodBodyTransformationInstance
  {
    /// <summary>
    /// Gets a value indicating whether code should be injected in a synchronous method,
    /// or in the state machine underlying an asynchronous method.
    /// </summary>
    public bool ApplyToStateMachine
    {
      get { return this.applyToStateMachine; }
      protected set { this.applyToStateMachine = value; }
    }

    private bool applyToStateMachine;

    #region Construction

    /// <summary>
    /// Initializes a new <see cref="MethodBodyWrappingTransformationInstance"/>.
    /// </summary>
    /// <param name="parent">Parent <see cref="MethodBodyTransformation"/>.</param>
    /// <param name="aspectWeaverInstance">Parent <see cref="AspectWeaverInstance"/>.</param>
    /// <param name="symJoinPointAttributes">Attributes of the symbol to create.</param>
    protected MethodBodyWrappingTransformationInstance(MethodBodyTransformation parent, AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes)
      : base(parent, aspectWeaverInstance, symJoinPointAttributes)
    {
    }

    #endregion

    /// <summary>
    /// Creates a <see cref="IMethodBodyWrappingAdvices"/> instance, which is used to construct
    /// a <see cref="IMethodBodyWrappingStrategy"/> instance.
    /// </summary>
    protected abstract IMethodBodyWrappingAdvices GetAdvices(MethodBodyTransformationContext context);

    /// <summary>
    /// Overrides <see cref="M:MethodBodyTransformationInstance.GetOptions"/> to control what advices are applied to the state machine
    /// underlaying an asynchronous method.
    /// </summary>
    public override MethodBodyTransformationOptions GetOptions(MetadataDeclaration originalTargetElement, MethodSemantics semantic)
    {
      if (!this.applyToStateMachine)
      {
        return MethodBodyTransformationOptions.None;
      }

      return MethodBodyTransformationOptions.StateMachineAware;
    }

    /// <summary>
    /// Implements the <see cref="M:MethodBodyTransformationInstance.Implement"/> method.
    /// </summary>
    public sealed override void Implement(MethodBodyTransformationContext context)
    {
      IMethodBodyWrappingAdvices advices = this.GetAdvices(context);
      if (advices == null)
      {
        return;
      }

      IMethodBodyWrappingStrategyFactory strategyFactory = this.AspectWeaver.AspectInfrastructureTask.Project.GetService<IMethodBodyWrappingStrategyFactory>(true);

      // Insert the sym join point.
      this.AddSymJoinPoint(context);

      MethodBodyWrappingOptions wrappingOptions = new MethodBodyWrappingOptions
      {
        ApplyToStateMachine = this.ApplyToStateMachine
      };

      IMethodBodyWrappingStrategy wrappingStrategy = strategyFactory.Create(context, wrappingOptions, advices);
      wrappingStrategy.InjectAdvices();
    }
  }
}
