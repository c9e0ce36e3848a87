/*
 * Sets up the base advice analyzer for method-interception advice. Initialize registers get_Method
 * under bit 1 and get_DeclarationIdentifier under bit 2 as tracked members, then gives the base
 * class the attribute constructor and the serialization type. GetMethodInterceptionOptimizations
 * reads the stored optimizations back for a weaver.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;

internal class MethodInterceptionAdviceAnalyzer : AdviceAnalyzer
{
  /// <summary>
  /// 3073 is the OR of 1, 1024 and 2048.
  /// </summary>
  static readonly AdviceAnalyzerFlags analysisFlags =
    new AdviceAnalyzerFlags(
    1,
    1024,
    3073,
    2048,
      typeof(MethodInterceptionAdviceOptimizationAttribute));

  public MethodInterceptionAdviceAnalyzer()
    : base( analysisFlags )
  {
  }

  public override void Initialize( ModuleDeclaration module )
  {
    INamedType advice = (INamedType) module.Cache.GetType( typeof(MethodInterceptionArgs) );
    INamedType adviceArgs = (INamedType) module.Cache.GetType( typeof(AdviceArgs) );

    // A call to this getter found in an advice body sets bit 1 in the scanner's accumulated flags.
    this.MethodExecutionLookups.Add( 
      module.FindMethod( advice, "get_Method" ), 
      1 );

    this.MethodExecutionLookups.Add(
      module.FindMethod(adviceArgs, "get_DeclarationIdentifier"),
      2);

    INamedType optimizationAttribute =
      (INamedType) module.Cache.GetType( typeof(MethodInterceptionAdviceOptimizationAttribute) );

    IMethod optimizationAttributeConstructor = module.FindMethod( optimizationAttribute, ".ctor" );

    SerializationType optimizationSerializationType =
      SerializationType.GetSerializationType(
        module.FindType( typeof(MethodInterceptionAdviceOptimizations) ) );

    this.Initialize( module, optimizationAttributeConstructor, optimizationSerializationType );
  }


  public static MethodInterceptionAdviceOptimizations GetMethodInterceptionOptimizations( AspectWeaver aspectWeaver, MethodDefDeclaration method )
  {
    // GetValueOrDefault turns a null lookup into the zero enum value.
    return (MethodInterceptionAdviceOptimizations) analysisFlags.GetOptimizations( aspectWeaver, method, true ).GetValueOrDefault();
  }
}
