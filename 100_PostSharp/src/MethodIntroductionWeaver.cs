/*
 * Weaves the introduction of a method, taken from an aspect type, into a target type. The weaver
 * keeps the source method and its static introduction info, and creates one
 * MethodIntroductionInstance per aspect instance and join point. When that instance is
 * implemented, it builds a generic map that carries the source method into the target module. It
 * then asks the inherited getMethod for an introduction target and passes the result to
 * implementImportMethod.
 */
using System.Globalization;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.WeavingSymbols;

internal class MethodIntroductionWeaver : MemberIntroducer
{
    readonly IntroduceMemberStaticInfo introduceMethodStaticInfo;
    readonly MethodDefDeclaration sourceMethod;

    /// <summary>
    /// The base class receives the source method's name as the introduced member's name.
    /// </summary>
    public MethodIntroductionWeaver( AspectWeaver parentAspectWeaver, MethodDefDeclaration sourceMethod, IntroduceMemberStaticInfo introduceMemberStaticInfo )
        :
    base( parentAspectWeaver, sourceMethod.Name )
    {
        this.sourceMethod = sourceMethod;
        this.introduceMethodStaticInfo = introduceMemberStaticInfo;
    }

    public AspectWeaverTransformationInstance CreateTransformation( AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes )
    {
        return new MethodIntroductionInstance( this, aspectWeaverInstance, symJoinPointAttributes );
    }

    public override string GetDisplayName( MethodSemantics semantic )
    {
        return string.Format( CultureInfo.InvariantCulture, "Introduces method {0}", this.sourceMethod.Name );
    }

    private class MethodIntroductionInstance : MemberIntroducer.MemberIntroductionInstance
    {
        readonly MethodIntroductionWeaver advice;


        public MethodIntroductionInstance( MethodIntroductionWeaver parent, AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes )
            : base( parent, aspectWeaverInstance, symJoinPointAttributes )
        {
            this.advice = parent;
        }

        public override void Implement( TransformationContext context )
        {
            // The cast assumes the transformation targets a type definition; any other target
            // element throws InvalidCastException here.
            TypeDefDeclaration targetType = ( (TypeDefDeclaration) ( context.TargetElement ) );
            ModuleDeclaration targetModule = targetType.Module;

            // Implement the insert in the CLR type
            GenericMap introducerContext = this.advice.introduceMethodStaticInfo.CreateIntroducerContext();
            // The generic contexts are translated into the target module so that the merged map
            // refers to declarations as seen from the module being woven.
            introducerContext = introducerContext.Translate( targetModule );
            GenericMap sourceAspectTypeContext = AspectWeaverInstance.AspectType.GetGenericContext( GenericContextOptions.None ).Translate( targetModule );

            GenericMap sourceMethodContext =
                this.advice.sourceMethod.GetGenericContext(GenericContextOptions.None).
                Translate(targetModule);

            // The introducer context is applied over a map that joins the aspect type's generic
            // context with the source method's own generic method parameters.
            GenericMap mergedGenericMap =
                introducerContext.Apply(
                    new GenericMap(targetModule, sourceAspectTypeContext,
                    sourceMethodContext.GetGenericMethodParameters()));

            IntroductionTarget introductionTarget;
            bool skip;
            GenericMethodReference sourceMethodReference = 
                new GenericMethodReference(advice.sourceMethod, mergedGenericMap);

            bool found = this.getMethod( targetType,
                                         sourceMethodReference,
                                         this.advice.introduceMethodStaticInfo,
                                         out introductionTarget, out skip );

            // Both values are set by getMethod before this test, so the non-short-circuit | only
            // combines them: an unfound target or a skip request ends the introduction.
            if (!found | skip)
               return;

            this.implementImportMethod( context, targetType,
                                         sourceMethodReference,
                                        introductionTarget, true );
        }
    }
}
