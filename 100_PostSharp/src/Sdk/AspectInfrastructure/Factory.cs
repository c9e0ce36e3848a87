/*
 * Creates a TPublic by constructing a new TImpl through its parameterless constructor.
 */
namespace PostSharp.Sdk.AspectInfrastructure
{
    public sealed class Factory<TPublic, TImpl> : IFactory<TPublic>
        where TImpl : TPublic, new()
    {
        public TPublic Create()
        {
            return new TImpl();
        }
    }
}
