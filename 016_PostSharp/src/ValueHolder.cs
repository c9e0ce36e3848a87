/// <summary>
/// Mutable box around one value; the parameterless constructor leaves Value at default(T).
/// </summary>
internal class ValueHolder<T>
{
    public T Value;

    public ValueHolder( T value )
    {
        this.Value = value;
    }

    public ValueHolder()
    {
    }
}
