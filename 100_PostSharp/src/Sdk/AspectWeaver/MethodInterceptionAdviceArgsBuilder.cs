/*
 * Sets up the interception args builder for methods. It passes the base class the MethodBase
 * reflection-object builder and two context items. It also supplies the setter used to store the
 * reflection object: set_Method on MethodInterceptionArgs.
 */
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using System.Reflection;
using PostSharp.Sdk.TypeSystem;
using PostSharp.Aspects;

namespace PostSharp.Sdk.AspectWeaver
{
    public class MethodInterceptionAdviceArgsBuilder : InterceptionAdviceArgsBuilder
    {
        public MethodInterceptionAdviceArgsBuilder( AspectWeaverTask task )
            : base( task, ReflectionObjectBuilder.MethodBase, MethodMappingContextItem.MethodBase, MethodMappingContextItem.MethodInterceptionAdviceArgs )
        {
            ModuleDeclaration module = task.Project.Module;
            // The setter is found by name, so this relies on MethodInterceptionArgs having a
            // settable Method property.
            this.SetReflectionObjectMethod = module.Cache.GetItem(
                () => module.FindMethod( (INamedType) module.Cache.GetType( typeof( MethodInterceptionArgs ) ),
                "set_Method" )
                );
        }

        private protected override IMethod SetReflectionObjectMethod { get; }

    }
}
