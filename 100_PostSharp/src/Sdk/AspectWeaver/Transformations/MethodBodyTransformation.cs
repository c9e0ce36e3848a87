/*
 * Base classes for aspect transformations that rewrite a method body.
 * MethodBodyTransformationInstance declares Implement and GetOptions. Its shorter constructor
 * takes the join point attributes from the aspect weaver instance. The wrapping subclass seals
 * Implement: it takes the advices from GetAdvices, gets a wrapping strategy from the project's
 * IMethodBodyWrappingStrategyFactory service, and injects them. GetOptions reports state-machine
 * awareness from the same flag.
 */
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.MethodBodyWrapping;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
  public abstract class MethodBodyTransformation : AspectWeaverTransformation
  {
    protected MethodBodyTransformation(AspectWeaver aspectWeaver) : base(aspectWeaver)
    {
    }

    
  }

  public abstract class MethodBodyTransformationInstance : AspectWeaverTransformationInstance, IMethodBodyTransformationInstance
  {
    public abstract void Implement(MethodBodyTransformationContext context);

    public abstract MethodBodyTransformationOptions GetOptions(MetadataDeclaration originalTargetElement,
                                                               MethodSemantics semantic);

    protected MethodBodyTransformationInstance( MethodBodyTransformation parent, AspectWeaverInstance aspectWeaverInstance )
      : base( parent, aspectWeaverInstance, aspectWeaverInstance.GetWeavingSymbolAttributes() )
    {
    }

    protected MethodBodyTransformationInstance( MethodBodyTransformation parent, AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes )
      : base( parent, aspectWeaverInstance, symJoinPointAttributes )
    {
    }
  }

  public abstract class MethodBodyWrappingTransformationInstance : MethodBodyTransformationInstance
  {
    private bool? isStateMachineAware;

    protected MethodBodyWrappingTransformationInstance( MethodBodyTransformation parent, AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes )
      : base( parent, aspectWeaverInstance, symJoinPointAttributes )
    {
    }

    /// <summary>
    /// Until the setter is called, the value follows the obsolete StateMachineTransformationKind,
    /// so any kind other than None means true. Once set, the explicit value wins: a non-None kind
    /// with the setter given false yields false.
    /// </summary>
    public bool IsStateMachineAware
    {
      get
      {
        if (isStateMachineAware == null)
        {
          return this.StateMachineTransformationKind != StateMachineTransformationKind.None;
        }
        else
        {
         return isStateMachineAware.Value; 
        }
        
      }
      protected set
      {
        this.isStateMachineAware = value;
      }
    }


    [System.Obsolete("Use IsStateMachineAware property instead.")]
    public StateMachineTransformationKind StateMachineTransformationKind { get; protected set; }
    
    protected abstract IMethodBodyWrappingAdvices GetAdvices(MethodBodyTransformationContext context);

    public override MethodBodyTransformationOptions GetOptions(MetadataDeclaration originalTargetElement, MethodSemantics semantic)
    {
      MethodBodyTransformationOptions options = MethodBodyTransformationOptions.None;

      if (IsStateMachineAware)
      {
        options |= MethodBodyTransformationOptions.StateMachineAware;
      }

      
      return options;
    }

    public sealed override void Implement(MethodBodyTransformationContext context)
    {
      IMethodBodyWrappingAdvices advices = GetAdvices(context);
      // With no advices the method returns before a join point is added or a strategy is created.
      if (advices == null)
        return;

      IMethodBodyWrappingStrategyFactory strategyFactory =
        this.AspectWeaver.AspectInfrastructureTask.Project.GetService<IMethodBodyWrappingStrategyFactory>(true);
      
      // The join point is recorded before the strategy is created and the advices are injected.
      this.AddSymJoinPoint(context);

      // Both the obsolete kind and the resolved flag are passed to the strategy factory together
      // with the context and the advices.
      MethodBodyWrappingOptions options = new MethodBodyWrappingOptions
                                          {
                                            StateMachineTransformationKind = this.StateMachineTransformationKind,
                                            IsStateMachineAwareTransformation = this.IsStateMachineAware,
                                          };

      IMethodBodyWrappingStrategy strategy = strategyFactory.Create(context, options, advices);
      strategy.InjectAdvices();
    }
  }
}
