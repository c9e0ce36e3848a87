/*
 * Pairs a property name with a field name and stores each as a one-segment PropertyPath, with a
 * settable IsActive flag. Equality and hashing use only the field name and IsActive. The nested
 * serializer writes all five values under their auto-property backing-field names and restores
 * them onto an instance made by the private constructor.
 */
using System;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking
{
    /// <summary>
    /// The attribute tells PostSharp serialization to use the nested Serializer class for this
    /// type.
    /// </summary>
    [Serializer( typeof(Serializer) )]
    internal sealed class PropertyFieldBinding : IEquatable<PropertyFieldBinding>
    {
        public PropertyFieldBinding( string propertyName, string fieldName, bool isActive )
        {
            this.PropertyName = propertyName;
            this.Field = fieldName;
            this.PropertyNamePath = new PropertyPath( new[] { propertyName } );
            this.FieldNamePath = new PropertyPath( new[] { fieldName } );
            this.IsActive = isActive;
        }

        public string Field { get; private set; }

        public PropertyPath FieldNamePath { get; private set; }

        /// <summary>
        /// IsActive is settable and is part of equality and the hash, so changing it while a
        /// binding is stored in a hash-based collection changes the bucket it belongs in.
        /// </summary>
        public bool IsActive { get; set; }

        public string PropertyName { get; private set; }

        public PropertyPath PropertyNamePath { get; private set; }

        public override bool Equals( object obj )
        {
            // A non-binding object or null becomes null through the as-cast, and Equals then
            // returns false.
            var other = obj as PropertyFieldBinding;
            return this.Equals( other );
        }

        public bool Equals( PropertyFieldBinding other )
        {
            if ( other == null )
            {
                return false;
            }

            // Compares field names with ordinal string equality; PropertyName and both paths are
            // ignored.
            return (this.Field == other.Field)
                && (this.IsActive == other.IsActive);
        }

        public override int GetHashCode()
            => ( this.Field != null ? StringComparer.Ordinal.GetHashCode( this.Field ) : 0) * 397 ^ this.IsActive.GetHashCode( );

        /// <summary>
        /// Leaves every property at its default; DeserializeFields fills them in afterwards.
        /// </summary>
        private PropertyFieldBinding( PortableFormatterConstructorContext context ) { }


        public class Serializer : ReferenceTypeSerializer
        {
            /// <summary>
            /// Values are keyed by compiler-generated backing-field names together with the
            /// declaring type's full name, and DeserializeFields reads them back under the same
            /// keys.
            /// </summary>
            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                var instance = (PropertyFieldBinding)obj;
                initializationArguments.SetValue( "<Field>k__BackingField", instance.Field, "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
                initializationArguments.SetValue( "<FieldNamePath>k__BackingField", instance.FieldNamePath, "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
                initializationArguments.SetValue( "<IsActive>k__BackingField", instance.IsActive, "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
                initializationArguments.SetValue( "<PropertyName>k__BackingField", instance.PropertyName, "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
                initializationArguments.SetValue( "<PropertyNamePath>k__BackingField", instance.PropertyNamePath, "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
            }

            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                var instance = (PropertyFieldBinding)obj;
                instance.Field = initializationArguments.GetValue<string>( "<Field>k__BackingField", "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
                instance.FieldNamePath = initializationArguments.GetValue<PropertyPath>( "<FieldNamePath>k__BackingField", "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
                instance.IsActive = initializationArguments.GetValue<bool>( "<IsActive>k__BackingField", "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
                instance.PropertyName = initializationArguments.GetValue<string>( "<PropertyName>k__BackingField", "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
                instance.PropertyNamePath = initializationArguments.GetValue<PropertyPath>( "<PropertyNamePath>k__BackingField", "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
            }

            /// <summary>
            /// Constructor arguments are ignored, since SerializeObject writes none.
            /// </summary>
            public override object CreateInstance( Type type, IArgumentsReader constructorArguments ) => new PropertyFieldBinding( (PortableFormatterConstructorContext) null );
        }
    }
}
