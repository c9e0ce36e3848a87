namespace PostSharp.Aspects
{
    /// <summary>
    /// Reads and writes a bound location of an object that is neither a value type nor indexed.
    /// </summary>
    public static class LocationBindingExtensions
    {
        public static object GetValue( this ILocationBinding binding, object instance )
        {
            return binding.GetValue( ref instance, Arguments.Empty );
        }

        public static void SetValue( this ILocationBinding binding, object instance, object value )
        {
            binding.SetValue( ref instance, Arguments.Empty, value );
        }

        public static T GetValue<T>( this ILocationBinding<T> binding, object instance )
        {
            return binding.GetValue( ref instance, Arguments.Empty );
        }

        public static void SetValue<T>( this ILocationBinding<T> binding, object instance, T value )
        {
            binding.SetValue( ref instance, Arguments.Empty, value );
        }
    }
}
