/*
 * Pairs a property name with a field name and an active flag, holding each name both as a plain
 * string and as a one-element PropertyPath. Equality and hashing use only the field name and the
 * flag, so bindings for different properties over the same field compare equal. A nested
 * serializer writes all five values as initialization arguments. On read it builds an empty
 * instance through the protected context constructor, and DeserializeFields then fills in every
 * property.
 */
#pragma warning disable
using System;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking
{
    [global::PostSharp.Serialization.Serializer(typeof(global::PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding.Serializer))]
    internal sealed class PropertyFieldBinding : global::System.IEquatable<global::PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding>
    {
        public PropertyFieldBinding(global::System.String propertyName, global::System.String fieldName, global::System.Boolean isActive)
        {
            this.PropertyName = propertyName;
            this.Field = fieldName;
            // Each name goes into a one-element array, so each path has depth one and holds just
            // that name.
            this.PropertyNamePath = new global::PostSharp.Patterns.Model.PropertyPath(new global::System.String[] { propertyName });
            this.FieldNamePath = new global::PostSharp.Patterns.Model.PropertyPath(new global::System.String[] { fieldName });
            this.IsActive = isActive;
        }

        public class Serializer : global::PostSharp.Serialization.ReferenceTypeSerializer
        {
            public Serializer()
            {
            }

            /// <summary>
            /// Nothing is written to constructorArguments, since CreateInstance ignores them. All
            /// state travels in initializationArguments under string keys, each scoped by the type
            /// name, and these keys must match the ones read back in DeserializeFields.
            /// </summary>
            public override void SerializeObject(object obj, global::PostSharp.Serialization.IArgumentsWriter constructorArguments, global::PostSharp.Serialization.IArgumentsWriter initializationArguments)
            {
                var instance = (global::PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding) obj;
                initializationArguments.SetValue("<Field>k__BackingField", instance.@Field, "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding");
                initializationArguments.SetValue("<FieldNamePath>k__BackingField", instance.@FieldNamePath, "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding");
                initializationArguments.SetValue("<IsActive>k__BackingField", instance.@IsActive, "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding");
                initializationArguments.SetValue("<PropertyName>k__BackingField", instance.@PropertyName, "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding");
                initializationArguments.SetValue("<PropertyNamePath>k__BackingField", instance.@PropertyNamePath, "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding");
            }

            /// <summary>
            /// Runs after CreateInstance and sets all five properties through their private
            /// setters. Until it runs, the instance holds only nulls and false.
            /// </summary>
            public override void DeserializeFields(object obj, global::PostSharp.Serialization.IArgumentsReader initializationArguments)
            {
                var instance = (global::PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding) obj;
                instance.@Field = initializationArguments.GetValue<global::System.String>("<Field>k__BackingField", "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding");
                instance.@FieldNamePath = initializationArguments.GetValue<global::PostSharp.Patterns.Model.PropertyPath>("<FieldNamePath>k__BackingField", "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding");
                instance.@IsActive = initializationArguments.GetValue<global::System.Boolean>("<IsActive>k__BackingField", "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding");
                instance.@PropertyName = initializationArguments.GetValue<global::System.String>("<PropertyName>k__BackingField", "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding");
                instance.@PropertyNamePath = initializationArguments.GetValue<global::PostSharp.Patterns.Model.PropertyPath>("<PropertyNamePath>k__BackingField", "PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding");
            }

            public override object CreateInstance(global::System.Type type, global::PostSharp.Serialization.IArgumentsReader constructorArguments)
            {
                // The default context value only selects the empty protected constructor overload;
                // it carries no data.
                return new global::PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding(( global::PostSharp.Serialization.PortableFormatterConstructorContext )default(global::PostSharp.Serialization.PortableFormatterConstructorContext));
            }
        }

        public override bool Equals(global::System.Object obj)
        {
            // When obj is null or not a PropertyFieldBinding, the as cast yields null and the
            // typed overload returns false.
            var other = obj as global::PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding;
            return this.Equals(other);
        }

        public bool Equals(global::PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking.PropertyFieldBinding other)
        {
            if (other == null)
                return false;
            // PropertyName and both paths are ignored. String == compares by value, so two
            // bindings whose Field is null are equal when their flags match.
            return this.@Field == other.@Field && this.@IsActive == other.@IsActive;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The field hash is multiplied by 397 and then XORed with the flag's hash, and
                // unchecked lets the product wrap rather than throw. A null Field contributes 0,
                // so the result is just the flag hash, for example 1 when IsActive is true. The
                // hash uses the same two members as Equals, so equal bindings always hash alike.
                return ((this.@Field != null ? this.@Field.GetHashCode() : 0) * 397) ^ this.@IsActive.GetHashCode();
            }
        }

        /// <summary>
        /// Sets nothing, leaving every property null or false. CreateInstance uses it before
        /// DeserializeFields restores the state.
        /// </summary>
        protected PropertyFieldBinding(global::PostSharp.Serialization.PortableFormatterConstructorContext context)
        {
        }

        public global::System.String Field { get; private set; }

        public global::PostSharp.Patterns.Model.PropertyPath FieldNamePath { get; private set; }

        /// <summary>
        /// Unlike the other properties, this has a public setter. Changing it changes what Equals
        /// and GetHashCode return for this instance.
        /// </summary>
        public global::System.Boolean IsActive { get; set; }

        public global::System.String PropertyName { get; private set; }

        public global::PostSharp.Patterns.Model.PropertyPath PropertyNamePath { get; private set; }
    }
}
