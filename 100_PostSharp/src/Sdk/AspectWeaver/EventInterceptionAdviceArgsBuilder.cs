/*
 * Builds the advice arguments for event interception by giving the interception base class the
 * EventInfo reflection builder and the event context items. It also resolves, through the module
 * cache, the setter of the Event property on EventInterceptionArgs.
 */
using PostSharp.Aspects;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver
{
  public class EventInterceptionAdviceArgsBuilder : InterceptionAdviceArgsBuilder
  {
    public EventInterceptionAdviceArgsBuilder(AspectWeaverTask task)
      : base(task, ReflectionObjectBuilder.EventInfo, MethodMappingContextItem.EventInfo,
        MethodMappingContextItem.EventInterceptionAdviceArgs)
    {
      ModuleDeclaration module = task.Project.Module;
      this.SetReflectionObjectMethod =
        module.Cache.GetItem(() => module.FindMethod((INamedType) module.Cache.GetType(typeof(EventInterceptionArgs)), "set_Event"));
    }

    private protected override IMethod SetReflectionObjectMethod { get; }
  }
}
