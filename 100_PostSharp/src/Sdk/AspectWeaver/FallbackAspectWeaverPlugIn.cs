/*
 * Declares two last-resort plug-ins that bind aspects to null weavers. The first, given 200,
 * covers each aspect level (method, type, field, location, event, assembly). The second, given
 * 201, binds the root IAspect interface so that an aspect reaching neither the built-in bindings
 * nor a level-specific one still finds a weaver.
 */
using PostSharp.Aspects;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;

namespace PostSharp.Sdk.AspectWeaver
{
  public sealed class FallbackAspectWeaverPlugIn1 : AspectWeaverPlugIn
  {
    public FallbackAspectWeaverPlugIn1()
      : base(200)
    {
    }

    protected override void Initialize()
    {
      base.Initialize();

      this.BindAspectWeaver<IMethodLevelAspect, MethodLevelNullAspectWeaver>();
      this.BindAspectWeaver<ITypeLevelAspect, TypeLevelNullAspectWeaver>();
      this.BindAspectWeaver<IFieldLevelAspect, FieldLevelNullAspectWeaver>();
      this.BindAspectWeaver<ILocationLevelAspect, LocationLevelNullAspectWeaver>();
      this.BindAspectWeaver<IEventLevelAspect, EventLevelNullAspectWeaver>();
      this.BindAspectWeaver<IAssemblyLevelAspect, AssemblyLevelNullAspectWeaver>();
    }
  }
  
  public sealed class FallbackAspectWeaverPlugIn2 : AspectWeaverPlugIn
  {
    public FallbackAspectWeaverPlugIn2()
      : base(201)
    {
    }

    protected override void Initialize()
    {
      base.Initialize();

      // Matched only after every plug-in with a lower number has returned no factory, since
      // PlugInManager stops at the first match.
      this.BindAspectWeaver<IAspect, NullAspectWeaver>();
    }
  }
}
