/*
 * Configures the base advice analyzer for method-execution advice, which has the largest set of
 * tracked members. Initialize maps getters and setters on the execution arguments, on AdviceArgs
 * and on the argument storage to bit flags. The base InstructionScanner ORs together the flags of
 * every mapped method that a scanned advice body calls, and the bits left unused become the
 * method's optimizations. The base Initialize then stores the attribute constructor and the
 * serialization type that Analyze uses to write the result as a custom attribute.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;

internal sealed class MethodExecutionAdviceAnalyzer : AdviceAnalyzer
{
  /// <summary>
  /// 62463 is the OR of every lookup bit registered in Initialize (1, 2, 4, 8, 16, 32, 64, 128,
  /// 256, 512, 4096, 8192, 16384 and 32768), and 65535 is 62463 | 1024 | 2048.
  /// </summary>
  private static readonly AdviceAnalyzerFlags analysisFlags =
    new AdviceAnalyzerFlags(
      62463,
      1024,
      65535,
      2048,
      typeof (MethodExecutionAdviceOptimizationAttribute));

  public MethodExecutionAdviceAnalyzer()
    : base( analysisFlags )
  {
  }


  public override void Initialize( ModuleDeclaration module )
  {
    // The argument types are fetched through the module cache, so the lookups below resolve
    // against this module's type references.
    INamedType methodExecutionArgs = (INamedType) module.Cache.GetType( typeof(MethodExecutionArgs) );
    INamedType argumentsStorage = (INamedType) module.Cache.GetType( typeof(Arguments) );
    INamedType adviceArgs = (INamedType) module.Cache.GetType( typeof(AdviceArgs) );

    #region Property lookups

    // meArgs.get_Exception()
    this.MethodExecutionLookups.Add(
      module.FindMethod( methodExecutionArgs, "get_Exception" ),
      64 );

    // meArgs.get_ReturnValue().
    this.MethodExecutionLookups.Add(
      module.FindMethod( methodExecutionArgs, "get_ReturnValue" ),
      128 );

    // meArgs.set_ReturnValue().
    this.MethodExecutionLookups.Add(
      module.FindMethod( methodExecutionArgs, "set_ReturnValue" ),
      256 );

    // meArgs.get_YieldValue().
    this.MethodExecutionLookups.Add(
      module.FindMethod( methodExecutionArgs, "get_YieldValue" ),
      8192 );

    // meArgs.set_YieldValue().
    this.MethodExecutionLookups.Add(
      module.FindMethod( methodExecutionArgs, "set_YieldValue" ),
      16384 );

    // adviceArgs.get_Instance().
    this.MethodExecutionLookups.Add(
      module.FindMethod( adviceArgs, "get_Instance" ),
      16 );

    // adviceArgs.get_DeclarationIdentifier()
    this.MethodExecutionLookups.Add(
      module.FindMethod( adviceArgs, "get_DeclarationIdentifier" ),
      32768 );

    // adviceArgs.set_Instance().
    this.MethodExecutionLookups.Add(
      module.FindMethod( adviceArgs, "set_Instance" ),
      32 );

    // methodExecutionArgs.set_FlowBehavior().
    this.MethodExecutionLookups.Add(
      module.FindMethod( methodExecutionArgs, "set_FlowBehavior" ),
      2 );

    // methodExecutionArgs.get_Method().
    this.MethodExecutionLookups.Add(
      module.FindMethod( methodExecutionArgs, "get_Method" ),
      1 );

    // methodExecutionArgs.get_MethodExecutionTag().
    this.MethodExecutionLookups.Add(
      module.FindMethod( methodExecutionArgs, "get_MethodExecutionTag" ),
      512 );

    // methodExecutionArgs.set_MethodExecutionTag().
    this.MethodExecutionLookups.Add(
      module.FindMethod( methodExecutionArgs, "set_MethodExecutionTag" ),
      4096 );

    // methodExecutionArgs.get_Arguments().
    this.MethodExecutionLookups.Add(
      module.FindMethod( methodExecutionArgs, "get_Arguments" ),
      4 );

    #endregion

    #region ArgumentsStorage lookups

    // SetArgument, CopyFrom and set_Item share bit 8, so a call to any one of them clears the same
    // optimization bit. A body that calls set_Item only thus gets the same result as one that
    // calls all three.
    this.MethodExecutionLookups.Add(
      module.FindMethod( argumentsStorage, "SetArgument" ),
      8 );

    this.MethodExecutionLookups.Add(
      module.FindMethod( argumentsStorage, "CopyFrom" ),
      8 );

    this.MethodExecutionLookups.Add(
      module.FindMethod( argumentsStorage, "set_Item" ),
      8 );

    #endregion

    // The constructor and serialization type found here feed the base Initialize, which Analyze
    // relies on to build the optimization attribute.
    INamedType optimizationAttribute =
      (INamedType) module.Cache.GetType( typeof(MethodExecutionAdviceOptimizationAttribute) );

    IMethod optimizationAttributeConstructor = module.FindMethod( optimizationAttribute, ".ctor" );

    SerializationType optimizationSerializationType =
      SerializationType.GetSerializationType(
        module.FindType( typeof(MethodExecutionAdviceOptimizations) ) );

    this.Initialize( module, optimizationAttributeConstructor, optimizationSerializationType );
  }

  public static MethodExecutionAdviceOptimizations GetMethodExecutionOptimizations( AspectWeaver aspectWeaver, MethodDefDeclaration method )
  {
    // The cast is applied to the default value, so a missing result yields the zero member of the
    // enum.
    return (MethodExecutionAdviceOptimizations) analysisFlags.GetOptimizations( aspectWeaver, method, true ).GetValueOrDefault();
  }
}
