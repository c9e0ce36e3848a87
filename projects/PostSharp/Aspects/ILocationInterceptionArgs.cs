using PostSharp.Reflection;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Arguments of a location interception, whatever the type of the location.
    /// </summary>
    public interface ILocationInterceptionArgs
    {
        object Instance { get; set; }

        Arguments Index { get; }

        LocationInfo Location { get; }

        string LocationName { get; }

        object Value { get; set; }

        void ProceedGetValue();

        void ProceedSetValue();

        object GetCurrentValue();

        void SetNewValue( object value );
    }

    /// <summary>
    /// Arguments of the interception of a location of type <typeparamref name="T"/>.
    /// </summary>
    public interface ILocationInterceptionArgs<T> : ILocationInterceptionArgs
    {
        new T Value { get; set; }

        ILocationBinding<T> Binding { get; }

        new T GetCurrentValue();

        void SetNewValue( T value );
    }

    /// <summary>
    /// An action run with the typed arguments of a location interception (see
    /// <see cref="LocationInterceptionArgs.Execute{TPayload}"/>).
    /// </summary>
    public interface ILocationInterceptionArgsAction<TPayload>
    {
        void Execute<TValue>( ILocationInterceptionArgs<TValue> args, ref TPayload payload );
    }
}
