// Namespaces that the weaving files of 100 import and in which no type of this build stands (yet): declared empty so that
// the imports resolve.
namespace PostSharp.Aspects.Internals.StateMachine { }
namespace PostSharp.CodingModel { }
namespace PostSharp.Customization { }
namespace PostSharp.Extensibility.Implementation { }
namespace PostSharp.Implementation.DependencyAnalysis { }
namespace PostSharp.Reflection.Collections { }
namespace PostSharp.Sdk.Analysis { }
namespace PostSharp.Sdk.AspectInfrastructure.AcessorCodeGeneration { }
namespace PostSharp.Sdk.AspectInfrastructure.AspectCollection { }
namespace PostSharp.Sdk.AspectInfrastructure.Pointcuts { }
namespace PostSharp.Sdk.AspectInfrastructure.StateMachine { }
namespace PostSharp.Sdk.AspectInfrastructure.Tasks { }
namespace PostSharp.Sdk.AspectInfrastructure.TransformationTemplates { }
namespace PostSharp.Sdk.AspectWeaver.AspectExpressions { }
namespace PostSharp.Sdk.AspectWeaver.CilAccessorInterpreter { }
namespace PostSharp.Sdk.AspectWeaver.Configuration { }
namespace PostSharp.Sdk.AspectWeaver.ConfigurationSerialization { }
namespace PostSharp.Sdk.AspectWeaver.DebuggerEnhancers { }
namespace PostSharp.Sdk.AspectWeaver.DependencyAnalysis { }
namespace PostSharp.Sdk.AspectWeaver.JoinPoints { }
namespace PostSharp.Sdk.AspectWeaver.JoinPoints.ConstructionJoinPoints { }
namespace PostSharp.Sdk.AspectWeaver.LaosReflection { }
namespace PostSharp.Sdk.AspectWeaver.LocationInterception { }
namespace PostSharp.Sdk.AspectWeaver.Serialization { }
namespace PostSharp.Sdk.AspectWeaver.Symbols { }
namespace PostSharp.Sdk.AspectWeaver.TypeBuilder { }
namespace PostSharp.Sdk.AspectWeaver.Validation { }
namespace PostSharp.Sdk.AspectWeaver.z_Old_ { }
namespace PostSharp.Sdk.Binary.MethodBodies { }
namespace PostSharp.Sdk.Binary.PrimitiveTypes { }
namespace PostSharp.Sdk.Binary.Tokens { }
namespace PostSharp.Sdk.CodeModel.ApiHelpers { }
namespace PostSharp.Sdk.CodeModel.Comments { }
namespace PostSharp.Sdk.CodeModel.InstructionBlocks { }
namespace PostSharp.Sdk.CodeModel.MetadataBuilders { }
namespace PostSharp.Sdk.Diagnostics { }
namespace PostSharp.Sdk.Extensibility.AspectWeaving { }
namespace PostSharp.Sdk.Extensibility.Assemblies { }
namespace PostSharp.Sdk.Extensibility.AssetIndex { }
namespace PostSharp.Sdk.Extensibility.Dependencies { }
namespace PostSharp.Sdk.Extensions { }
namespace PostSharp.Sdk.Graphs { }
namespace PostSharp.Sdk.ImplementationDetection { }
namespace PostSharp.Sdk.PostSharpInternals { }
namespace PostSharp.Sdk.PostSharpInternals.DynamicCastOptimization { }
namespace PostSharp.Sdk.References { }
namespace PostSharp.Sdk.TypeSystem { }
namespace PostSharp.Sdk.User.ErrorManagement { }
namespace PostSharp.Sdk.WeavingSymbols { }
namespace PostSharp.Sdk.WeavingSymbols.Collections { }
namespace PostSharp.Sdk.CodeModel.Annotations { }

namespace PostSharp.Sdk.CodeModel.Helpers
{
    /// <summary>
    /// The syntax of an async state-machine type, which 100's aspect infrastructure task names in a using alias only
    /// (no member of it is called).
    /// </summary>
    public interface IAsyncStateMachineTypeSyntax
    {
    }
}
namespace PostSharp.Sdk.CodeModel.Visitors { }
namespace PostSharp.Introspection { }
namespace PostSharp.Sdk.AspectLoader { }
namespace PostSharp.Sdk.AspectInfrastructure.CompileTime { }
namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.TemplateInfrastructure.ControlFlow.Pipeline { }
