/*
 * Applies the aspect to exactly the element it annotates, ignoring targets, attributes and names;
 * Initialize only records feature use outside the designer.
 */
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Observers;
using PostSharp.Sdk.CodeModel;

internal sealed class SelfPointcutEngine : IPointcutEngine
{
    #region Methods

    public void Initialize( AspectWeaver aspectWeaver, IAnnotationInstance annotation, MulticastTargets forbiddenTargets, MulticastAttributes forbiddenAttributes )
    {
        if ( !aspectWeaver.IsAspectWeaverDesigner)
            PostSharp.Sdk.User.Metrics.UsedFeatures.Set.AddIfAbsent( "SelfPointcut" );
    }

    /// <summary>
    /// Yields a single element, the aspect's target, with no validation.
    /// </summary>
    public IEnumerable<MetadataDeclaration> EvaluatePointcut( AspectWeaverInstance aspect )
    {                 
        yield return aspect.TargetElement;
    }

    #endregion
}
