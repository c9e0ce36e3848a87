/*
 * Configures the interception advice-args builder for events. It supplies the EventInfo reflection
 * object builder, the EventInfo and EventInterceptionAdviceArgs context items, and the set_Event
 * method of EventInterceptionArgs, which the base class calls to store the reflection object on
 * the args.
 */
namespace PostSharp.Sdk.AspectWeaver
{
    using PostSharp.Aspects;
    using PostSharp.Extensibility;
    using PostSharp.Sdk.AspectInfrastructure;
    using PostSharp.Sdk.CodeModel;

    public class EventInterceptionAdviceArgsBuilder : InterceptionAdviceArgsBuilder
    {
        public EventInterceptionAdviceArgsBuilder( AspectWeaverTask task )
            : base( task, ReflectionObjectBuilder.EventInfo,
            MethodMappingContextItem.EventInfo,
            MethodMappingContextItem.EventInterceptionAdviceArgs,
            GetSetEventMethod( task ) )
        {
        }

        private static IMethod GetSetEventMethod( AspectWeaverTask task )
        {
            ModuleDeclaration module = task.Project.Module;
            // The method lookup is passed as a factory to the module cache instead of being run
            // directly.
            return module.Cache.GetItem<IGenericMethodDefinition>(
                                                                  () =>
                                                                  module.FindMethod(
                                                                                    (INamedType) module.Cache.GetType(typeof(EventInterceptionArgs)),
                                                                                    "set_Event"));
        }
    }
}
