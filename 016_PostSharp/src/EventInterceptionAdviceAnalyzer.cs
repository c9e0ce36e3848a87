/*
 * Sets up advice analysis for event interception. Initialize maps two AdviceArgs getters to bits
 * that the base scan accumulates, then gives the base class the attribute constructor and the
 * serialization type it needs to annotate analyzed methods. GetEventInterceptionOptimizations
 * returns the stored optimizations, or the zero value.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;

internal class EventInterceptionAdviceAnalyzer : AdviceAnalyzer
{
  /// <summary>
  /// 3 is the OR of the lookup bits 1 and 2, and 3075 is 3 | 1024 | 2048.
  /// </summary>
  static readonly AdviceAnalyzerFlags analysisFlags =
    new AdviceAnalyzerFlags(
    3,
    1024,
    3075,
    2048,
      typeof (EventInterceptionAdviceOptimizationAttribute));

  public EventInterceptionAdviceAnalyzer()
    : base( analysisFlags )
  {
  }

  public override void Initialize( ModuleDeclaration module )
  {
    INamedType eventInterceptionArgs = (INamedType) module.Cache.GetType( typeof(EventInterceptionArgs) );
    INamedType adviceArgs = (INamedType)module.Cache.GetType(typeof(AdviceArgs));

    // A scanned advice body that calls this getter gets bit 1 in its accumulated flags, so that
    // bit is cleared from its optimizations.
    this.MethodExecutionLookups.Add( module.FindMethod( eventInterceptionArgs, "get_Event" ), 1 );
    this.MethodExecutionLookups.Add( module.FindMethod( adviceArgs, "get_DeclarationIdentifier" ), 2 );

    INamedType optimizationAttribute =
      (INamedType) module.Cache.GetType( typeof(EventInterceptionAdviceOptimizationAttribute));

    IMethod optimizationAttributeConstructor = module.FindMethod( optimizationAttribute, ".ctor" );

    SerializationType optimizationSerializationType =
      SerializationType.GetSerializationType(
        module.FindType( typeof(EventInterceptionAdviceOptimizations) ) );

    this.Initialize( module, optimizationAttributeConstructor, optimizationSerializationType );
  }


  public static EventInterceptionAdviceOptimizations GetEventInterceptionOptimizations( AspectWeaver aspectWeaver, MethodDefDeclaration method )
  {
    // When no result is found, GetValueOrDefault turns the null into zero.
    return (EventInterceptionAdviceOptimizations) analysisFlags.GetOptimizations( aspectWeaver, method, true ).GetValueOrDefault();
  }
}
