using PostSharp.VisualStudio.Services.Language.TransformationSpecs;

namespace PostSharp.VisualStudio.Services.Language.CSharp
{
    // The constructors the C# language adapter calls (`new CSharpAddCustomAttributeCodeEnhancer( spec )`), which no
    // part holds: they pass the spec on to the enhancer base.
    internal partial class CSharpAddCustomAttributeCodeEnhancer
    {
        public CSharpAddCustomAttributeCodeEnhancer( AddCustomAttributeSpec specification )
            : base( specification, default )
        {
        }
    }
}

namespace PostSharp.VisualStudio.Services.QuickAction.Rewriters.CSharp
{
    internal abstract partial class CSharpSyntaxRewriterEnhancer<T>
    {
        protected CSharpSyntaxRewriterEnhancer( T specification )
            : base( specification, default )
        {
        }
    }

    internal partial class CSharpChildFieldTypeEnhancer
    {
        public CSharpChildFieldTypeEnhancer( ChangeChildFieldTypeEnhancementSpec specification )
            : base( specification )
        {
        }
    }
}
