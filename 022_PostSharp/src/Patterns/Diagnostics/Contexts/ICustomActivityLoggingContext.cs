using PostSharp.Constraints;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    [InternalImplement]
    public interface ICustomActivityLoggingContext : ILoggingContext
    {
        LogActivityKind CustomActivityKind { get; }

        // Note that we don't expose NestableActivityOptions/ActivityOptions at this level because
        // we don't want to have to touch them when they evolve. Only fixed minimum properties are
        // exposed here.

        double StartTimestamp { get; }
    }
}
