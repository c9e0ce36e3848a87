using System;
using System.Reflection;

namespace PostSharp.Reflection
{
    /// <summary>
    /// A location (field, property, parameter or return value) seen the same way whatever its kind. Aspects get
    /// fields as <see cref="LocationInfo"/> because the weaver may turn a field into a property.
    /// </summary>
    [Serializable]
    public sealed class LocationInfo
    {
        private readonly FieldInfo fieldInfo;
        private readonly PropertyInfo propertyInfo;
        private readonly ParameterInfo parameterInfo;

        public LocationInfo( FieldInfo fieldInfo )
        {
            this.fieldInfo = fieldInfo ?? throw new ArgumentNullException( nameof(fieldInfo) );
        }

        public LocationInfo( PropertyInfo propertyInfo )
        {
            this.propertyInfo = propertyInfo ?? throw new ArgumentNullException( nameof(propertyInfo) );
        }

        public LocationInfo( ParameterInfo parameterInfo )
        {
            this.parameterInfo = parameterInfo ?? throw new ArgumentNullException( nameof(parameterInfo) );
        }

        /// <summary>
        /// Gets the location of a field, property or parameter (a location given as such is returned as it is);
        /// <c>null</c> for another object.
        /// </summary>
        public static LocationInfo ToLocationInfo( object reflectionObject )
        {
            switch ( reflectionObject )
            {
                case LocationInfo location:
                    return location;

                case FieldInfo field:
                    return new LocationInfo( field );

                case PropertyInfo property:
                    return new LocationInfo( property );

                case ParameterInfo parameter:
                    return new LocationInfo( parameter );

                default:
                    return null;
            }
        }

        public LocationKind LocationKind
        {
            get
            {
                if ( this.fieldInfo != null )
                    return LocationKind.Field;

                if ( this.propertyInfo != null )
                    return LocationKind.Property;

                return this.parameterInfo.Position < 0 ? LocationKind.ReturnValue : LocationKind.Parameter;
            }
        }

        public FieldInfo FieldInfo => this.fieldInfo;

        public PropertyInfo PropertyInfo => this.propertyInfo;

        public ParameterInfo ParameterInfo => this.parameterInfo;

        /// <summary>
        /// Gets the field or property (for a parameter, its method).
        /// </summary>
        public MemberInfo MemberInfo => (MemberInfo) this.fieldInfo ?? (MemberInfo) this.propertyInfo ?? this.parameterInfo.Member;

        /// <summary>
        /// Gets the <see cref="FieldInfo"/>, <see cref="PropertyInfo"/> or <see cref="ParameterInfo"/>.
        /// </summary>
        public object UnderlyingReflectionObject => (object) this.fieldInfo ?? (object) this.propertyInfo ?? this.parameterInfo;

        public string Name => this.fieldInfo?.Name ?? this.propertyInfo?.Name ?? this.parameterInfo.Name;

        public Type LocationType => this.fieldInfo?.FieldType ?? this.propertyInfo?.PropertyType ?? this.parameterInfo.ParameterType;

        /// <summary>
        /// Gets the type that declares the location (for a parameter, the type of its method).
        /// </summary>
        public Type DeclaringType => this.fieldInfo?.DeclaringType ?? this.propertyInfo?.DeclaringType ?? this.parameterInfo.Member.DeclaringType;

        /// <summary>
        /// Sets the value of the field or property in <paramref name="instance"/> (<c>null</c> for a static one).
        /// </summary>
        public void SetValue( object instance, object value )
        {
            if ( this.fieldInfo != null )
            {
                this.fieldInfo.SetValue( instance, value );
            }
            else if ( this.propertyInfo != null )
            {
                this.propertyInfo.SetValue( instance, value );
            }
            else
            {
                throw new InvalidOperationException( "Cannot set the value of a parameter." );
            }
        }

        public override bool Equals( object obj )
        {
            return obj is LocationInfo other && Equals( this.UnderlyingReflectionObject, other.UnderlyingReflectionObject );
        }

        public override int GetHashCode() => this.UnderlyingReflectionObject.GetHashCode();

        public override string ToString()
        {
            if ( this.parameterInfo != null )
            {
                MemberInfo member = this.parameterInfo.Member;
                return member.DeclaringType?.FullName + "." + member.Name + "(" + ( this.parameterInfo.Name ?? "return" ) + ")";
            }

            return this.DeclaringType?.FullName + "." + this.Name;
        }
    }
}
