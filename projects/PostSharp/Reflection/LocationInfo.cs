using System;
using System.Reflection;

namespace PostSharp.Reflection
{
    /// <summary>
    /// Kind of a <see cref="LocationInfo"/>.
    /// </summary>
    public enum LocationKind
    {
        Field,
        Property,
        Parameter,
        ReturnValue
    }

    /// <summary>
    /// Context in which the value of a location is validated.
    /// </summary>
    public enum LocationValidationContext
    {
        Default = 0,
        InputValue = 1,
        Precondition = InputValue,
        SuccessPostcondition = 2
    }

    /// <summary>
    /// A location, that is a field, a property, a parameter or a return value, seen the same way whatever its
    /// kind: its name, type and declaring type, and access to its value.
    /// </summary>
    [Serializable]
    public sealed class LocationInfo : IEquatable<LocationInfo>
    {
        private readonly FieldInfo field;
        private readonly PropertyInfo property;
        private readonly ParameterInfo parameter;

        public LocationInfo( FieldInfo field )
        {
            if ( field == null )
                throw new ArgumentNullException( "field" );

            this.field = field;
        }

        public LocationInfo( PropertyInfo property )
        {
            if ( property == null )
                throw new ArgumentNullException( "property" );

            this.property = property;
        }

        public LocationInfo( ParameterInfo parameter )
        {
            if ( parameter == null )
                throw new ArgumentNullException( "parameter" );

            this.parameter = parameter;
        }

        /// <summary>
        /// Gets the <see cref="LocationInfo"/> of a field, property or parameter, or <c>null</c> for any other object.
        /// </summary>
        public static LocationInfo ToLocationInfo( object reflectionObject )
        {
            if ( reflectionObject is LocationInfo location )
                return location;
            if ( reflectionObject is FieldInfo field )
                return new LocationInfo( field );
            if ( reflectionObject is PropertyInfo property )
                return new LocationInfo( property );
            if ( reflectionObject is ParameterInfo parameter )
                return new LocationInfo( parameter );

            return null;
        }

        public LocationKind LocationKind
        {
            get
            {
                if ( this.field != null )
                    return LocationKind.Field;
                if ( this.property != null )
                    return LocationKind.Property;

                return this.parameter.Position < 0 ? LocationKind.ReturnValue : LocationKind.Parameter;
            }
        }

        public FieldInfo FieldInfo
        {
            get { return this.field; }
        }

        public PropertyInfo PropertyInfo
        {
            get { return this.property; }
        }

        public ParameterInfo ParameterInfo
        {
            get { return this.parameter; }
        }

        public string Name
        {
            get
            {
                if ( this.field != null )
                    return this.field.Name;
                if ( this.property != null )
                    return this.property.Name;

                return this.parameter.Name;
            }
        }

        public Type LocationType
        {
            get
            {
                if ( this.field != null )
                    return this.field.FieldType;
                if ( this.property != null )
                    return this.property.PropertyType;

                return this.parameter.ParameterType;
            }
        }

        public Type DeclaringType
        {
            get
            {
                if ( this.field != null )
                    return this.field.DeclaringType;
                if ( this.property != null )
                    return this.property.DeclaringType;

                return this.parameter.Member.DeclaringType;
            }
        }

        /// <summary>
        /// Gets the value of a field or property on an instance (<c>null</c> for static locations).
        /// </summary>
        public object GetValue( object instance )
        {
            if ( this.field != null )
                return this.field.GetValue( instance );
            if ( this.property != null )
                return this.property.GetValue( instance, null );

            throw new InvalidOperationException( "The value of a parameter cannot be read through its location." );
        }

        public void SetValue( object instance, object value )
        {
            if ( this.field != null )
                this.field.SetValue( instance, value );
            else if ( this.property != null )
                this.property.SetValue( instance, value, null );
            else
                throw new InvalidOperationException( "The value of a parameter cannot be written through its location." );
        }

        public bool Equals( LocationInfo other )
        {
            return other != null && Equals( this.field, other.field ) && Equals( this.property, other.property ) &&
                   Equals( this.parameter, other.parameter );
        }

        public override bool Equals( object obj )
        {
            return this.Equals( obj as LocationInfo );
        }

        public override int GetHashCode()
        {
            return ( (object) this.field ?? (object) this.property ?? this.parameter ).GetHashCode();
        }

        public override string ToString()
        {
            return this.DeclaringType.FullName + "." + this.Name;
        }
    }

    /// <summary>
    /// Identifier of a declaration that the weaver gives to the woven code (the low 16 bits hold the index of the
    /// member within its type).
    /// </summary>
    [Serializable]
    public struct DeclarationIdentifier : IEquatable<DeclarationIdentifier>
    {
        private readonly long id;

        public DeclarationIdentifier( long id )
        {
            this.id = id;
        }

        public bool IsNull
        {
            get { return this.id == 0; }
        }

        /// <summary>
        /// Gets the index of the member within its declaring type.
        /// </summary>
        public int MemberIndex
        {
            get { return (int) ( this.id & 0xFFFF ); }
        }

        public bool Equals( DeclarationIdentifier other )
        {
            return this.id == other.id;
        }

        public override bool Equals( object obj )
        {
            return obj is DeclarationIdentifier other && this.Equals( other );
        }

        public override int GetHashCode()
        {
            return this.id.GetHashCode();
        }

        public static bool operator ==( DeclarationIdentifier left, DeclarationIdentifier right )
        {
            return left.id == right.id;
        }

        public static bool operator !=( DeclarationIdentifier left, DeclarationIdentifier right )
        {
            return left.id != right.id;
        }

        public override string ToString()
        {
            return this.id.ToString( "x16" );
        }
    }

    /// <summary>
    /// Visibility of a member introduced by an aspect.
    /// </summary>
    public enum Visibility
    {
        Default,
        Public,
        Family,
        Assembly,
        FamilyOrAssembly,
        FamilyAndAssembly,
        Private
    }
}
