/*
 * Pairs a property name with the name of its backing field and an activity flag, and also keeps
 * each name as a one-segment PropertyPath. Equality and hashing look only at the field name and
 * the flag. Serialization goes through the nested Serializer: it writes all five properties under
 * string keys. On reading, it first creates an empty instance and then fills those properties back
 * in by the same keys.
 */
using System;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking
{
    /// <summary>
    /// The attribute makes the serialization framework use the nested Serializer class to write and
    /// rebuild instances of this type.
    /// </summary>
    [PostSharp.Serialization.Serializer(typeof(Serializer))]
    internal sealed class PropertyFieldBinding : IEquatable<PropertyFieldBinding>
    {
        /// <summary>
        /// Each name is wrapped as a one-element path, so ("Name", "_name", true) yields
        /// PropertyNamePath ["Name"] and FieldNamePath ["_name"].
        /// </summary>
        public PropertyFieldBinding(string propertyName, string fieldName, bool isActive)
        {
            this.PropertyName = propertyName;
            this.Field = fieldName;
            this.PropertyNamePath = new PropertyPath(new string[] { propertyName });
            this.FieldNamePath = new PropertyPath(new string[] { fieldName });
            this.IsActive = isActive;
        }

        public string Field { get; private set; }

        public PropertyPath FieldNamePath { get; private set; }

        /// <summary>
        /// IsActive has a public setter and takes part in Equals and GetHashCode, so it must not
        /// change while an instance serves as a hash key.
        /// </summary>
        public bool IsActive { get; set; }

        public string PropertyName { get; private set; }

        public PropertyPath PropertyNamePath { get; private set; }

        public override bool Equals( object obj )
        {
            PropertyFieldBinding other = obj as PropertyFieldBinding;
            return this.Equals( other );
        }

        /// <summary>
        /// PropertyName and both paths are ignored, so two bindings of different properties to the
        /// same field with the same flag compare equal.
        /// </summary>
        public bool Equals( PropertyFieldBinding other )
        {
            if ( other == null )
                return false;

            return this.Field == other.Field &&
                   this.IsActive == other.IsActive;
        }

        public override int GetHashCode()
        {
            // A null Field contributes 0, so a null field with IsActive true hashes to 0 ^ 1 = 1.
            return ( this.Field != null ? this.Field.GetHashCode() : 0 ) * 397 ^ this.IsActive.GetHashCode();
        }

        /// <summary>
        /// This constructor is used only by CreateInstance and leaves every property unset until
        /// DeserializeFields runs.
        /// </summary>
        protected PropertyFieldBinding( PortableFormatterConstructorContext context )
        {
        }

        public class Serializer : ReferenceTypeSerializer
        {
            /// <summary>
            /// Each value is stored under its backing-field key plus the declaring type's name, and
            /// DeserializeFields must read back the exact same key pairs.
            /// </summary>
            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                PropertyFieldBinding instance = (PropertyFieldBinding)obj;
                {
                    initializationArguments.SetValue( "<Field>k__BackingField", instance.Field, "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
                }
                {
                    initializationArguments.SetValue( "<FieldNamePath>k__BackingField", instance.FieldNamePath, "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
                }
                {
                    initializationArguments.SetValue( "<IsActive>k__BackingField", instance.IsActive, "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
                }
                {
                    initializationArguments.SetValue( "<PropertyName>k__BackingField", instance.PropertyName, "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
                }
                {
                    initializationArguments.SetValue( "<PropertyNamePath>k__BackingField", instance.PropertyNamePath, "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
                }
            }

            /// <summary>
            /// This runs on the empty object from CreateInstance, and it can reach the private
            /// setters because Serializer is nested in the class.
            /// </summary>
            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                PropertyFieldBinding instance = (PropertyFieldBinding)obj;
                instance.Field = (string)initializationArguments.GetValue<string>( "<Field>k__BackingField", "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
                instance.FieldNamePath = (PropertyPath)initializationArguments.GetValue<PropertyPath>( "<FieldNamePath>k__BackingField", "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
                instance.IsActive = (bool)initializationArguments.GetValue<bool>( "<IsActive>k__BackingField", "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
                instance.PropertyName = (string)initializationArguments.GetValue<string>( "<PropertyName>k__BackingField", "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
                instance.PropertyNamePath = (PropertyPath)initializationArguments.GetValue<PropertyPath>( "<PropertyNamePath>k__BackingField", "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding" );
            }

            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                // The null context is never read by the protected constructor.
                return new PropertyFieldBinding( (PortableFormatterConstructorContext)null );
            }
        }
    }
}
