/*
 * Holds one shared PostSharpTrace instance per subsystem as static readonly fields, each built
 * from a name string identical to its field name. Callers that read the same field share one
 * object rather than building their own. The fields are set during the class's static type
 * initialization, before any of them can be read, and cannot be reassigned afterward. Internal
 * visibility keeps them out of the assembly's public surface.
 */
using PostSharp.Extensibility;

namespace PostSharp
{
    /// <summary>
    /// List of <see cref="PostSharpTrace"/> object used in the code.
    /// </summary>
    [System.Reflection.Obfuscation( Exclude = true )]
    internal static class CoreTrace
    {
        /// <summary>
        /// Initializers run in textual order during type initialization; none reads another field,
        /// so reordering these lines changes no value.
        /// </summary>
        internal static readonly PostSharpTrace CodeModel = new PostSharpTrace( "CodeModel" );
        internal static readonly PostSharpTrace AssemblyBinder = new PostSharpTrace( "AssemblyBinder" );
        internal static readonly PostSharpTrace ProjectLoader = new PostSharpTrace( "ProjectLoader" );
        internal static readonly PostSharpTrace MulticastAttributeTask = new PostSharpTrace( "MulticastAttributeTask" );
		[ System.Reflection.Obfuscation( Exclude = true ) ]
        internal static readonly PostSharpTrace ModuleReader = new PostSharpTrace( "ModuleReader");
        internal static readonly PostSharpTrace CodeWeaver = new PostSharpTrace( "CodeWeaver" );
        internal static readonly PostSharpTrace InstructionReader = new PostSharpTrace( "InstructionReader" );
        internal static readonly PostSharpTrace InstructionWriter = new PostSharpTrace( "InstructionWriter" );
        internal static readonly PostSharpTrace ReflectionBinding = new PostSharpTrace( "ReflectionBinding" );
        /// <summary>
        /// Being readonly, each field's object is fixed once the type is initialized, so adding a
        /// new category means adding a new field here rather than assigning one at run time.
        /// </summary>
        internal static readonly PostSharpTrace ModuleWriter = new PostSharpTrace( "ModuleWriter" );
        internal static readonly PostSharpTrace CustomAttributeDictionaryTask = new PostSharpTrace( "CustomAttributeDictionaryTask" );
        internal static readonly PostSharpTrace Domain = new PostSharpTrace( "Domain" );
		[ System.Reflection.Obfuscation( Exclude = true ) ]
        internal static readonly PostSharpTrace Timings = new PostSharpTrace( "Timings" );
        internal static readonly PostSharpTrace CompileTask = new PostSharpTrace( "CompileTask" );
        internal static readonly PostSharpTrace AutoDetectTask = new PostSharpTrace( "AutoDetectTask" );
        internal static readonly PostSharpTrace IndexUsagesTask = new PostSharpTrace( "IndexUsagesTask" );
        internal static readonly PostSharpTrace TaskResolving = new PostSharpTrace( "TaskResolving" );
        internal static readonly PostSharpTrace ILWriter = new PostSharpTrace( "ILWriter" );
        internal static readonly PostSharpTrace ImageReader = new PostSharpTrace( "ImageReader" );
        /// <summary>
        /// Each name string is passed exactly as written, case included, so
        /// "IndexGenericInstanceTask" here is the name this field's object is built with.
        /// </summary>
        internal static readonly PostSharpTrace IndexGenericInstanceTask = new PostSharpTrace( "IndexGenericInstanceTask" );
        internal static readonly PostSharpTrace AssemblyRedirectionPolicies = new PostSharpTrace( "AssemblyRedirectionPolicies" );
        internal static readonly PostSharpTrace AspectInfrastructure = new PostSharpTrace( "AspectInfrastructure" );
        internal static readonly PostSharpTrace AspectWeaver = new PostSharpTrace( "AspectWeaver" );
        internal static readonly PostSharpTrace Symbols = new PostSharpTrace( "Symbols" );
		[ System.Reflection.Obfuscation( Exclude = true ) ]
        internal static readonly PostSharpTrace UpdateCheck = new PostSharpTrace( "UpdateCheck" );
        internal static readonly PostSharpTrace AffineTaskQueue = new PostSharpTrace( "AffineTaskQueue" );
        internal static readonly PostSharpTrace DebugWriter = new PostSharpTrace( "DebugWriter" );
        internal static readonly PostSharpTrace DebugReader = new PostSharpTrace( "DebugReader" );
        internal static readonly PostSharpTrace MessageLocationResolver = new PostSharpTrace( "MessageLocationResolver" );
        /// <summary>
        /// As in every line above, the string matches the field name; renaming only one of them
        /// would leave the field and its object's name out of step.
        /// </summary>
        internal static readonly PostSharpTrace AssemblyNormalizer = new PostSharpTrace("AssemblyNormalizer");
    }
}
