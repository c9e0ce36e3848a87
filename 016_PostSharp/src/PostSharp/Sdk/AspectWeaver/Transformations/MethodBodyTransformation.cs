/*
 * Abstract base for weaver transformations that act on method bodies; it adds no members and only
 * passes the aspect weaver on to AspectWeaverTransformation.
 */
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Advices;
using PostSharp.Sdk.AspectWeaver.Introductions;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    public abstract class MethodBodyTransformation : AspectWeaverTransformation
    {
        protected MethodBodyTransformation( AspectWeaver aspectWeaver )
            : base( aspectWeaver )
        {
        }
    }
}
