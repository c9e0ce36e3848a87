using PostSharp.Aspects.Internals;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Adds to a declaration the attributes that make the debugger step over an aspect's code. Plug-ins bind one per
    /// aspect or attribute type (<c>AspectWeaverPlugIn.BindDebuggerAspectEnhancer</c>); the plug-in manager initializes
    /// it for the module.
    /// </summary>
    public interface IDebuggerAspectEnhancer
    {
        void Initialize( ModuleDeclaration module );

        void Enhance( MetadataDeclaration declaration, DebuggerStepOverAspectBehavior behavior );
    }
}
