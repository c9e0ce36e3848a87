using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Provides a mechanism for getting and setting custom properties.
    /// </summary>
    [Serializable]
    public sealed class PropertyCollection
    {
        private readonly Dictionary<string, PropertyEntry> properties = new Dictionary<string, PropertyEntry>(20, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gets the value of a custom property.
        /// </summary>
        /// <param name="key">Name of the property.</param>
        /// <returns>String value, or <c>null</c> if the property was not found or had a null value.</returns>
        public string this[string key]
        {
            get
            {
                var property = this.GetEntry( key );
                if ( property == null )
                {
                    return null;
                }
                else
                {
                    return property.Value;
                }
            }
            set
            {
                this.SetValue( key, value );
            }
        }


        internal PropertyEntry GetEntry( string key )
        {
            this.properties.TryGetValue( key, out PropertyEntry property );

            if ( property != null && property.Value == null )
            {
                // Properties with null value cannot be read.
                return null;
            }
            else
            {
                return property;
            }
        }

        public void SetValue( string propertyName, string value, bool isExpression = false )
        {
            if ( !this.TrySetValue( propertyName, value, isExpression ) )
            {
                throw new InvalidOperationException( string.Format( "Cannot set property '{0}' because it is sealed.", propertyName ) );
            }
        }

        public bool TrySetValue( string propertyName, string value, bool isExpression = false )
        {
            if ( !this.properties.TryGetValue( propertyName, out PropertyEntry property ) )
            {
                property = new PropertyEntry( propertyName );
                property.SetValue( value );
                property.IsExpression = isExpression;
                this.properties[ propertyName ] = property;
            }
            else
            {
                if ( property.IsSealed )
                {
                    return false;
                }
                else
                {
                    if ( value == null )
                    {
                        // Remove the value from the dictionary.
                        this.properties.Remove( propertyName );
                    }
                    else
                    {
                        property.SetValue( value );
                        property.IsExpression = isExpression;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Seals a property.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        public void Seal( string propertyName )
        {
            if ( !this.properties.TryGetValue( propertyName, out PropertyEntry property ) )
            {
                property = new PropertyEntry( propertyName );
                property.SetValue( null );
                this.properties[ propertyName ] = property;
            }

            property.Seal( true );
        }


        /// <summary>
        /// Merges the specified property collection into the current property collection, 
        /// overriding non-sealed properties.
        /// </summary>
        public void Merge( PropertyCollection properties )
        {
            if ( properties != null )
            {
                foreach ( var property in properties.properties )
                {
                    this.TrySetValue( property.Key, property.Value.Value, property.Value.IsExpression );

                    if ( property.Value.IsSealed )
                    {
                        this.Seal( property.Key );
                    }
                }
            }
        }
    }
}
