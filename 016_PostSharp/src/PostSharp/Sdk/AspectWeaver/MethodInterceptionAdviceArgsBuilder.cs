/*
 * Sets up the shared interception-args builder for method interception. It passes the MethodBase
 * reflection kind, the MethodBase and MethodInterceptionAdviceArgs mapping items, and the setter
 * of the Method property on MethodInterceptionArgs.
 */
using PostSharp.Aspects;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver
{
    public class MethodInterceptionAdviceArgsBuilder : InterceptionAdviceArgsBuilder
    {
        /// <summary>
        /// Looks up the "set_Method" accessor on MethodInterceptionArgs through the module's cache,
        /// resolving the type itself through that cache as well.
        /// </summary>
        private static IMethod GetMethodSetter( AspectWeaverTask task )
        {
            ModuleDeclaration module = task.Project.Module;
            return module.Cache.GetItem( () => module.FindMethod(
                                                                  (INamedType) module.Cache.GetType( typeof(MethodInterceptionArgs) ),
                                                                  "set_Method" ) );
        }

        /// <summary>
        /// GetMethodSetter has to be static because it is called inside the base-constructor
        /// initializer, where instance members cannot be used yet.
        /// </summary>
        public MethodInterceptionAdviceArgsBuilder( AspectWeaverTask task ) : base( task,
                                                                                    ReflectionObjectBuilder
                                                                                        .MethodBase,
                                                                                    MethodMappingContextItem
                                                                                        .MethodBase,
                                                                                    MethodMappingContextItem
                                                                                        .MethodInterceptionAdviceArgs,
                                                                                    GetMethodSetter( task ) )
        {
        }
    }
}
