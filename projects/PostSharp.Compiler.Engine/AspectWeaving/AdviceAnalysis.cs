using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Analyzes the advice methods marked with the analysis attribute it is bound to (by a plug-in) and records which
    /// features of the advice arguments they use, so that the weaver leaves out what they do not use.
    /// </summary>
    public interface IAdviceAnalyzer
    {
        void Initialize( ModuleDeclaration module );

        void Analyze( MethodDefDeclaration method );
    }

    /// <summary>
    /// How an advice parameter binds to the context of a target (<see cref="AdviceParameterBinding.MatchTargetContext"/>).
    /// </summary>
    public enum AdviceParameterBindingMatch
    {
        /// <summary>
        /// The parameter binds.
        /// </summary>
        Match,

        /// <summary>
        /// Every parameter binds (the advice applies to the target).
        /// </summary>
        Full = Match,

        /// <summary>
        /// The advice's parameter has a type that the binding cannot give.
        /// </summary>
        AdviceSignatureMismatch,

        /// <summary>
        /// The target does not offer what the binding gives (its signature does not fit).
        /// </summary>
        TargetSignatureMismatch
    }
}
