/*
 * Defines a method-body transformation whose instances leave the method body unchanged and request
 * no transformation options.
 */
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.MethodBoundaries;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
  internal class ValueValidationTransformation : MethodBodyTransformation
  {
    public ValueValidationTransformation(AspectWeaver parentAspectWeaver)
      : base(parentAspectWeaver)
    {
    }

    public AspectWeaverTransformationInstance CreateInstance(AspectWeaverInstance aspectWeaverInstance)
    {
      // Each aspect weaver instance gets its own transformation instance, tied to this parent
      // transformation.
      return new ValueValidationTransformationInstance(this, aspectWeaverInstance);
    }

    private class ValueValidationTransformationInstance : MethodBodyTransformationInstance
    {
      public ValueValidationTransformationInstance(
        MethodBodyTransformation parent,
        AspectWeaverInstance aspectWeaverInstance)
        : base(parent, aspectWeaverInstance)
      {
      }

      /// <summary>
      /// The body is empty, so the method body is left untouched.
      /// </summary>
      public override void Implement(MethodBodyTransformationContext context)
      {
      }

      public override MethodBodyTransformationOptions GetOptions(
        MetadataDeclaration originalTargetElement,
        MethodSemantics semantic)
      {
        // Returns None whatever the target element or semantic.
        return MethodBodyTransformationOptions.None;
      }
    }
  }
}
