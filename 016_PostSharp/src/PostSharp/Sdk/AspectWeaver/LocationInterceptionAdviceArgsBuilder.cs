/*
 * Configures the interception advice-args builder for locations. It passes the LocationInfo
 * reflection object builder, the LocationInfo and LocationInterceptionAdviceArgs context items,
 * and the set_Location method of LocationInterceptionArgs, which the base class calls to store the
 * reflection object.
 */
namespace PostSharp.Sdk.AspectWeaver
{
    using PostSharp.Aspects;
    using PostSharp.Extensibility;
    using PostSharp.Sdk.AspectInfrastructure;
    using PostSharp.Sdk.CodeModel;

    public class LocationInterceptionAdviceArgsBuilder : InterceptionAdviceArgsBuilder
    {
        public LocationInterceptionAdviceArgsBuilder( AspectWeaverTask task )
            : base( task, ReflectionObjectBuilder.LocationInfo,
                    MethodMappingContextItem.LocationInfo,
                    MethodMappingContextItem.LocationInterceptionAdviceArgs,
                    GetSetLocationMethod( task ) )
        {
        }

        private static IMethod GetSetLocationMethod( AspectWeaverTask task )
        {
            ModuleDeclaration module = task.Project.Module;
            // As for events, the lookup of set_Location runs through a factory given to the module
            // cache.
            return module.Cache.GetItem<IGenericMethodDefinition>(
                () =>
                module.FindMethod(
                    (INamedType) module.Cache.GetType( typeof ( LocationInterceptionArgs ) ),
                    "set_Location" ) );
        }
    }
}
