using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Xml;
using JetBrains.Annotations;

namespace PostSharp.Sdk.Serialization
{
#pragma warning disable 1591
    /// <summary>
    /// Round-trips an object's public instance properties as attributes of one element. The
    /// element's namespace carries the CLR namespace and assembly. Subclasses create the elements
    /// and instantiate the types.
    /// </summary>
    abstract class ProjectElementSerializer
    {
        /// <summary>
        /// Separators for the form "clr-namespace:X;assembly:Y" that Serialize writes and
        /// TryParseNamespace reads.
        /// </summary>
        static readonly char[] keyValuePairSeparators = new[] { ';' };
        static readonly char[] keyValueSeparators = new[] { ':' };

        /// <summary>
        /// Creates an <see cref="XmlElement" /> for the specified local name and namespace.
        /// </summary>
        /// <param name="localName">An element name without namespace.</param>
        /// <param name="ns">A namespace.</param>
        /// <returns></returns>
        public abstract XmlElement CreateXmlElement( string localName, string ns );

        /// <summary>
        /// Creates an object instance of the specified type.
        /// </summary>
        /// <param name="typeName">Simple type name.</param>
        /// <param name="ns">Namespace of the type.</param>
        /// <param name="assemblyName">Assembly name of the type.</param>
        /// <param name="errors">List of current errors during the deserialization.</param>
        /// <returns>An object of the specified type or null if the operation cannot be completed.</returns>
        public abstract object CreateObject( string typeName, string ns, string assemblyName, IList<string> errors );

        /// <summary>
        /// Gets the name of the specified object's type.
        /// </summary>
        /// <param name="obj">An object instance.</param>
        /// <param name="typeName">Returned type name.</param>
        /// <param name="ns">Returned namespace name.</param>
        /// <param name="assemblyName">Returned assembly name.</param>
        public virtual void GetNameFromType( object obj, out string typeName, out string ns, out string assemblyName )
        {
            // For a type Baz in namespace Foo.Bar of assembly Foo this gives "Baz", "Foo.Bar",
            // "Foo".
            Type type = obj.GetType();
            typeName = type.Name;
            ns = type.Namespace;
            assemblyName = type.Assembly.GetName().Name;
        }

        /// <summary>
        /// Determines whether an XML attribute should be ignored during deserialization.
        /// </summary>
        /// <param name="attribute">An XML attribute.</param>
        /// <returns>True if the attribute should be ignored, false if it has to be deserialized.</returns>
        public virtual bool IsAttributeIgnored( XmlAttribute attribute )
        {
            return false;
        }


        /// <summary>
        /// Serializes an object into an XML element using the current serializer.
        /// </summary>
        /// <param name="obj">The object to be serialized.</param>
        /// <returns></returns>
        [SuppressMessage("ReSharper", "SuspiciousTypeConversion.Global")]
        public XmlElement Serialize( object obj )
        {
            string typeName, ns, assemblyName;
            this.GetNameFromType( obj, out typeName, out ns, out assemblyName );

            // Example: "clr-namespace:Foo.Bar;assembly:Foo". A type in the global namespace has a
            // null Namespace and yields "clr-namespace:;assembly:Foo".
            string xmlNamespace = String.Format(
                "clr-namespace:{0};assembly:{1}",
                ns, assemblyName );

            XmlElement element = this.CreateXmlElement( typeName, xmlNamespace );

            foreach ( PropertyInfo property in obj.GetType().GetProperties( BindingFlags.Public | BindingFlags.Instance ) )
            {
                object value = property.GetValue( obj, null );

                // Get the default value.
                DefaultValueAttribute[] trace = (DefaultValueAttribute[]) property.GetCustomAttributes(
                    typeof( DefaultValueAttribute ),
                    false );

                // The default is the [DefaultValue] value if present, else the zero value for
                // value types, else null. Properties equal to it are not written, and Deserialize
                // leaves them as the new object sets them.
                object defaultValue;
                if ( trace != null && trace.Length > 0 )
                {
                    defaultValue = trace[0].Value;
                }
                else if ( property.PropertyType.IsValueType )
                {
                    defaultValue = Activator.CreateInstance( property.PropertyType );
                }
                else
                {
                    defaultValue = null;
                }

                // The attribute shouldn't be serialized if it has the default value.
                if ( !Object.Equals( value, defaultValue ) )
                {

                    string stringValue;
                    // Enums are written by field name, never as numbers; see FormatValue. A
                    // [Flags] value comes out as "A | B", which Deserialize turns back into "A, B"
                    // for Enum.Parse.
                    if ( property.PropertyType.IsEnum )
                    {
                        stringValue = ProjectElementSerializer.FormatValue( Convert.ToInt64( value ), property.PropertyType, false );
                    }
                    else
                    {
                        // Convert.ToString and Convert.ChangeType both use the invariant culture, so
                        // numbers and dates round-trip under any culture.
                        stringValue = Convert.ToString( value, CultureInfo.InvariantCulture );
                    }

                    element.SetAttribute( property.Name, stringValue );
                }
            }

            return element;
        }


        /// <summary>
        /// Deserializes a property of a parent object. There must be a public property with the name of the
        /// XML attribute.
        /// </summary>
        /// <param name="element">XmlElement which has to be deserialized.</param>
        /// <param name="errors">List of current errors during the deserialization.</param>
        /// <returns>The object built from the XmlElement, or null if it cannot be created.</returns>
        /// <remarks>The target property is determined by the name of the XML attribute.</remarks>
        public object Deserialize( XmlElement element, IList<string> errors )
        {
            bool hasErrors = false;

            string typeName;
            string assemblyName;

            // typeName receives the CLR namespace and is passed as CreateObject's ns argument; the
            // element's local name is the type name.
            if ( !ProjectElementSerializer.TryParseNamespace( element.NamespaceURI, out typeName, out assemblyName ) )
            {
                errors.Add( string.Format( "Cannot parse the namespace '{0}'.", element.NamespaceURI ) );
                return null;
            }

            object parentConfigurationObject = this.CreateObject( element.LocalName, typeName, assemblyName, errors );
            if ( parentConfigurationObject == null )
                return null;

            // Attributes are skipped if their value is empty, if they are xmlns declarations, or
            // if IsAttributeIgnored says so.
            foreach ( XmlAttribute attribute in element.Attributes )
            {
                // This first test is better than checking for the empty namespace, because
                // it will work for default namespaces.
                if ( !string.IsNullOrEmpty( attribute.Value ) && // We assume null is a value that people wouldn't set in XML
                     attribute.NamespaceURI != "http://www.w3.org/2000/xmlns/" &&
                     !IsAttributeIgnored( attribute ) )
                {
                    // We cannot throw an exception when we cannot find the 'Parent' property, because
                    // we don't know what is the kind of object being deserialized.
                    PropertyInfo property = parentConfigurationObject.GetType().GetProperty(
                        attribute.Name,
                        BindingFlags.Instance | BindingFlags.Public );

                    // An unknown property makes the whole result null. The loop continues so that
                    // every error is collected in one pass.
                    if ( property == null )
                    {
                        errors.Add( string.Format(
                            "Cannot find the property '{0}' in type '{1}'.",
                            attribute.Name,
                            parentConfigurationObject.GetType() ) );

                        hasErrors = true;

                        continue;
                    }

                    Type type = property.PropertyType;

                    object value;
                    try
                    {
                        // A value of only whitespace is treated like an empty one and skipped.
                        string stringValue = attribute.Value.Trim();
                        if ( stringValue.Length == 0 ) //Skip all attributes which are empty strings
                            continue;

                        // Nullable<T> is unwrapped so "5" converts to int. The boxed int is then
                        // assigned to the int? property.
                        if ( type.IsGenericType && type.GetGenericTypeDefinition() == typeof ( Nullable<> ) )
                            type = type.GetGenericArguments()[0];

                        if ( type.IsEnum )
                        {
                            value = Enum.Parse( type, stringValue.Replace( '|', ',' ) );
                        }
                        else
                        {
                            value = Convert.ChangeType( stringValue, type, CultureInfo.InvariantCulture );
                        }
                    }
                    catch
                    {
                        errors.Add( string.Format( "Cannot convert value '{0}' to type '{1}'.", attribute.Value, type.Name ) );
                        hasErrors = true;
                        continue;
                    }

                    // A failing setter only adds a message; it leaves hasErrors unset, so the
                    // object is still returned.
                    try
                    {
                        property.SetValue( parentConfigurationObject, value, null );
                    }
                    catch ( Exception x )
                    {
                        errors.Add( string.Format( "Cannot set property '{0}': {1}", property.Name, x.Message ) );
                    }
                }


            }

            // Returns null if any attribute failed lookup or conversion; errors holds the reasons.
            if ( hasErrors )
                return null;
            else
                return parentConfigurationObject;
        }


        /// <summary>
        /// Convert an enumeration value into a string.
        /// </summary>
        /// <param name="value">Value to be serialized.</param>
        /// <param name="enumType">Enumeration type.</param>
        /// <param name="renderTypeName">Determines whether the enumeration type name should be included in the result.</param>
        /// <returns>The string representation of <paramref name="value"/>.</returns>
        public static string FormatValue( long value, Type enumType, bool renderTypeName = true )
        {
            // With renderTypeName, value 6 of [Flags] Access { Read = 2, Write = 4 } gives
            // "Access.Read | Access.Write".
            List<string> attributeTokens = new List<string>();

            // Analyze possible fields.
            Dictionary<long, string> tokenMap = new Dictionary<long, string>();

            // IsStatic excludes the instance field that holds an enum's underlying value.
            foreach ( FieldInfo field in enumType.GetFields() )
            {
                // For some reason field.IsLiteral is true for enumeration fields, 
                // but is false for const fields. That's why we use IsStatic.
                if ( !field.IsStatic )
                    continue;

                // We don't serialize the value if it's obsolete.
                if ( field.GetCustomAttributes( typeof( ObsoleteAttribute ), false ).Length > 0 )
                    continue;

                // When two non-obsolete fields share a value, the first one is kept.
                long fieldValue = Convert.ToInt64( field.GetRawConstantValue() );
                if ( !tokenMap.ContainsKey( fieldValue ) )
                    tokenMap.Add( fieldValue, field.Name );
            }

            if ( enumType.IsDefined( typeof( FlagsAttribute ), false ) )
            {
                // Zero needs a field of value 0, or the lookup throws KeyNotFoundException.
                if ( value == 0L )
                {
                    return tokenMap[0];
                }
                else
                {
                    // Assume 64-bits enumeration.
                    for ( int i = 0; i < 64; i++ )
                    {
                        long test = value & ( 1L << i );
                        if ( test != 0L )
                        {
                            if ( renderTypeName )
                                attributeTokens.Add( enumType.Name + "." + tokenMap[test] );
                            else
                                attributeTokens.Add( tokenMap[test] );
                        }
                    }

                    string resultString = String.Join( " | ", attributeTokens.ToArray() );
                    return resultString;
                }
            }
            else if ( !tokenMap.ContainsKey( value ) )
                return value.ToString( CultureInfo.InvariantCulture );
            else if ( renderTypeName )
                return enumType.Name + "." + tokenMap[value];
            else
                return tokenMap[value];
        }

        /// <summary>
        /// Succeeds only if every pair is a known key with exactly one ':' and both keys appear. A
        /// repeated key keeps the last value. Nothing is trimmed, so " assembly:Foo" or a trailing
        /// ';' fails. Empty values are accepted.
        /// </summary>
        public static bool TryParseNamespace( string xmlNamespace, out string clrNamespace, out string assembly )
        {
            clrNamespace = null;
            assembly = null;

            if ( xmlNamespace == null )
                return false;

            string[] pairs = xmlNamespace.Split( keyValuePairSeparators );

            foreach ( string pair in pairs )
            {
                string[] keyValue = pair.Split( keyValueSeparators );
                if ( keyValue.Length != 2 )
                    return false;

                string key = keyValue[0];
                string value = keyValue[1];

                switch ( key )
                {
                    case "clr-namespace":
                        clrNamespace = value;
                        break;
                    case "assembly":
                        assembly = value;
                        break;
                    default:
                        return false;
                }
            }

            if ( clrNamespace == null || assembly == null )
                return false;

            return true;
        }
    }
}
