using System;
using System.Collections.Concurrent;
using System.Windows;
using PostSharp.Aspects;

namespace PostSharp.Patterns.Xaml
{
    /// <summary>
    /// Base of the aspects that back a property with a <see cref="DependencyProperty"/>: keeps the properties they
    /// register, by declaring type and name (<see cref="DependencyPropertyServices"/> reads them).
    /// </summary>
    [Serializable]
    public abstract class DependencyPropertyBaseAttribute : LocationInterceptionAspect
    {
        private static readonly ConcurrentDictionary<(Type, string), DependencyProperty> properties = new ConcurrentDictionary<(Type, string), DependencyProperty>();

        /// <summary>
        /// Gets the dependency property of a type by its name: one that an aspect registered, else a static field
        /// <c>&lt;name&gt;Property</c> of the type (a property written by hand); <c>null</c> when there is none.
        /// </summary>
        public static DependencyProperty GetProperty( Type type, string propertyName )
        {
            for ( Type t = type; t != null; t = t.BaseType )
            {
                if ( properties.TryGetValue( (t, propertyName), out DependencyProperty property ) )
                {
                    return property;
                }

                if ( t.GetField( propertyName + "Property", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static )?.GetValue( null ) is DependencyProperty field )
                {
                    return field;
                }
            }

            return null;
        }

        protected static DependencyProperty GetOrRegister( Type declaringType, string name, Func<DependencyProperty> register )
            => properties.GetOrAdd( (declaringType, name), _ => register() );
    }

    /// <summary>
    /// Makes a property of a <see cref="DependencyObject"/> a dependency property: the property is registered under
    /// its name, with its type and the type that declares it, and its getter and setter read and write the dependency
    /// property's value (XAM050 when the type is not a <see cref="DependencyObject"/>).
    /// </summary>
    [Serializable]
    [AttributeUsage( AttributeTargets.Property )]
    public sealed class DependencyPropertyAttribute : DependencyPropertyBaseAttribute
    {
        public override void OnGetValue( LocationInterceptionArgs args )
        {
            args.Value = AsDependencyObject( args ).GetValue( GetDependencyProperty( args ) );
        }

        public override void OnSetValue( LocationInterceptionArgs args )
        {
            AsDependencyObject( args ).SetValue( GetDependencyProperty( args ), args.Value );
        }

        private static DependencyObject AsDependencyObject( LocationInterceptionArgs args )
            => args.Instance as DependencyObject ??
               throw new InvalidOperationException( string.Format( "[{2}] cannot be applied to property {0}: the declaring type {1} does not derive from the DependencyObject class.",
                                                                   args.LocationFullName, args.Location.DeclaringType, "DependencyProperty" ) );

        private static DependencyProperty GetDependencyProperty( LocationInterceptionArgs args )
        {
            Type declaringType = args.Location.DeclaringType;
            string name = args.Location.Name;
            Type propertyType = args.Location.LocationType;
            return GetOrRegister( declaringType, name, () => DependencyProperty.Register( name, propertyType, declaringType ) );
        }
    }

    /// <summary>
    /// The value of an attached property (the type of the static properties that [AttachedProperty] turns into
    /// attached properties).
    /// </summary>
    public sealed class Attached<T>
    {
    }

    /// <summary>
    /// Turns a static property of type <see cref="Attached{T}"/> into an attached property.
    /// </summary>
    [Serializable]
    [AttributeUsage( AttributeTargets.Property )]
    public sealed class AttachedPropertyAttribute : DependencyPropertyBaseAttribute
    {
        /// <summary>The name under which the attached property of a static property is registered (its own name).</summary>
        public static string GetPropertyName( string propertyName ) => propertyName;
    }
}
