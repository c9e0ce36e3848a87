/*
 * Converts objects to XML elements and back by reflecting over their public instance properties,
 * with subclasses supplying how elements and instances are created. Serialize takes the element's
 * local name from GetNameFromType and its namespace from a "clr-namespace:X;assembly:Y" URI. It
 * writes one attribute per property whose value differs from its default, and FormatValue renders
 * enum values as space-separated member names. Deserialize reverses this: TryParseNamespace splits
 * the URI, CreateObject builds the instance, and each attribute is converted and assigned.
 * Problems are appended to the caller's error list instead of being thrown.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Reflection;
using System.Linq;

#endregion

namespace PostSharp.Sdk.Serialization
{
    internal abstract class ProjectElementSerializer
    {
        /// <summary>
        /// Accepted between enum member names when parsing, so "A|B" and "A B" both read as the
        /// combined flags A and B.
        /// </summary>
        private static readonly char[] valueSeparators = new char[] {'|',' '};
        /// <summary>
        /// Used by TryParseNamespace to split the namespace URI into "key:value" pieces.
        /// </summary>
        private static readonly char[] keyValuePairSeparators = new char[] { ';' };
        private static readonly char[] keyValueSeparators = new char[] { ':' };


        public abstract XmlElement CreateXmlElement(string localName, string ns);

        public abstract object CreateObject(string typeName, string ns, string assemblyName, IList<string> errors);

        /// <summary>
        /// Serialize uses these three names for the element name and namespace, and Deserialize
        /// passes them back to CreateObject, so an override must yield names that CreateObject
        /// accepts.
        /// </summary>
        public virtual void GetNameFromType(object obj, out string typeName, out string ns, out string assemblyName)
        {
            Type type = obj.GetType();

            typeName = type.Name;
            ns = type.Namespace;
            assemblyName = type.Assembly.GetName().Name;
        }

        /// <summary>
        /// Lets Deserialize skip an attribute before any property lookup, so the attribute raises
        /// no missing-property error.
        /// </summary>
        public virtual bool IsAttributeIgnored( XmlAttribute attribute )
        {
            return false;
        }

        public XmlElement Serialize(object obj)
        {
            string name;
            string clrNamespace;
            string assemblyName;
            GetNameFromType( obj, out name, out clrNamespace, out assemblyName );



            // Determine the namespace.
            string ns = string.Format( "clr-namespace:{0};assembly:{1}", clrNamespace, assemblyName );

            // The type name becomes the local name, so Deserialize later recovers it from
            // element.LocalName.
            XmlElement element = CreateXmlElement( name, ns );


            foreach( PropertyInfo property in obj.GetType().GetProperties( BindingFlags.Instance | BindingFlags.Public ) )
            {
                object value = property.GetValue( obj, null );

                // Determine the default value.
                object defaultValue;
                // An explicit DefaultValueAttribute wins; otherwise a value type's default is its
                // zero instance (0, false), and a reference type's default is null.
                DefaultValueAttribute[] attributes = (DefaultValueAttribute[])property.GetCustomAttributes(typeof(DefaultValueAttribute), false);
                if (attributes != null && attributes.Length != 0)
                {
                    defaultValue = attributes[0].Value;
                }
                else if( property.PropertyType.IsValueType )
                {
                    defaultValue = Activator.CreateInstance( property.PropertyType );
                }
                else
                {
                    defaultValue = null;
                }

                // Only non-default values are written, so an int property holding 0 produces no
                // attribute at all.
                if( !Object.Equals(value, defaultValue ))
                {
                    string strValue;

                    if (property.PropertyType.IsEnum)
                    {
                        // Enums go through their numeric value so FormatValue can split flags into
                        // bare names, e.g. 5 with members A=1 and C=4 becomes "A C", which
                        // Deserialize splits on the space.
                        strValue = FormatValue(Convert.ToInt64(value), property.PropertyType, false);
                    }
                    else
                    {
                        // The invariant culture keeps numbers and dates independent of the
                        // machine's locale, matching the ChangeType call on the way back.
                        strValue = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                    }


                    element.SetAttribute(property.Name, strValue);
                }
            }

            return element;
        }

        public object Deserialize(XmlElement element, IList<string> errors)
        {
            bool success = true;
            string clrNamespace;
            string assemblyName;


            // A URI missing either key or holding any other key is rejected before any object is
            // created.
            if (!TryParseNamespace(element.NamespaceURI, out clrNamespace, out assemblyName))
            {
                errors.Add( string.Format( "Cannot parse the namespace '{0}'.", element.NamespaceURI ) );
                return null;
            }

            // A null result means CreateObject failed; it is expected to have added its own
            // message to errors.
            object obj = CreateObject( element.LocalName, clrNamespace, assemblyName, errors );
            if (obj == null)
                return null;

            foreach( XmlAttribute att in element.Attributes )
            {
                // Ignore unset values.

                if( !string.IsNullOrEmpty( att.Value ) && att.NamespaceURI != "http://www.w3.org/2000/xmlns/" && !this.IsAttributeIgnored(att) )
                {
                    // Attribute names must match public instance property names exactly.
                    PropertyInfo property = obj.GetType().GetProperty( att.Name, BindingFlags.Instance | BindingFlags.Public );
                    if( property == null )
                    {
                        errors.Add( string.Format( "Cannot find the property '{0}' in type '{1}'.", att.Name, obj.GetType() ) );
                        success = false;
                        continue;
                    }

                    Type propertyType = property.PropertyType;
                    object value;
                    try
                    {
                        // Trimming makes a whitespace-only value count as unset, the same as an
                        // empty one.
                        value = att.Value.Trim();
                        if( ((string)value).Length == 0 )
                            continue;

                        // Convert.ChangeType cannot target Nullable<T>, so the conversion targets
                        // the underlying type, and the boxed result is assigned to the nullable
                        // property.
                        if( propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                        {
                            propertyType = propertyType.GetGenericArguments()[0];
                        }


                        // For example "Read | Write" splits into "Read" and "Write" and is joined
                        // as "Read,Write", the form Enum.Parse accepts. A value made only of
                        // separators splits to nothing, Aggregate throws, and the catch reports it
                        // as a conversion error.
                        if( propertyType.IsEnum )
                        {
                            // We need to make enums particular, because our syntax
                            // for bitflags differs from the standard.

                            value = System.Enum.Parse( propertyType,
                                ((string)value).Split( valueSeparators, StringSplitOptions.RemoveEmptyEntries ).Aggregate( (list, item) => string.Format("{0},{1}", list, item))
                                );

                        }
                        else
                        {
                            value = Convert.ChangeType(value, propertyType, System.Globalization.CultureInfo.InvariantCulture);
                        }

                    }
                    catch
                    {
                        errors.Add( string.Format( "Cannot convert value '{0}' to type '{1}'.", att.Value, propertyType.Name ) );
                        success = false;
                        continue;
                    }

                    try
                    {
                        property.SetValue( obj, value, null );
                    }
                    catch( Exception e )
                    {
                        errors.Add( string.Format( "Cannot set property '{0}': {1}", property.Name, e.Message ) );
                    }
                }
            }

            // Any missing property or failed conversion makes the whole result null, even though
            // other properties may already have been set.
            if( success )
                return obj;
            else
                return null;
        }

        /// <summary>
        /// "clr-namespace:Foo.Bar;assembly:Foo" yields Foo.Bar and Foo. Both outputs stay null
        /// whenever false is returned early.
        /// </summary>
        public static bool TryParseNamespace(string xmlNamespace, out string clrNamespace, out string assembly)
        {
            clrNamespace = null;
            assembly = null;

            if (xmlNamespace == null)
                return false;

            foreach (string keyValuePairString in xmlNamespace.Split(keyValuePairSeparators))
            {
                string[] keyValuePair = keyValuePairString.Split(keyValueSeparators);
                // Each piece needs exactly one colon, so an empty piece from a trailing ';' or a
                // value containing ':' fails the parse.
                if (keyValuePair.Length != 2)
                    return false;

                string key = keyValuePair[0];
                string value = keyValuePair[1];

                switch (key)
                {
                    case "clr-namespace":
                        clrNamespace = value;
                        break;

                    case "assembly":
                        assembly = value;
                        break;

                    // Any key other than the two known ones makes the whole URI invalid. A
                    // repeated known key keeps its last value.
                    default:
                        return false;
                }
            }

            if (clrNamespace == null || assembly == null)
                return false;

            return true;

        }

        /// <summary>
        /// With renderTypeName set, names are prefixed by the enum's type name, e.g. "Color.Red";
        /// Serialize passes false to get bare names.
        /// </summary>
        public static string FormatValue(long value, Type enumType, bool renderTypeName = true)
        {
            List<string> enumValues = new List<string>();

            Dictionary<long, string> enumNames = new Dictionary<long, string>();
            foreach (FieldInfo field in enumType.GetFields())
            {
                // Enum members are the static fields; the instance field holding the value is
                // excluded. Obsolete members are skipped, and for aliases sharing a value the
                // first field returned keeps the name.
                if (field.IsStatic && field.GetCustomAttributes(typeof(ObsoleteAttribute), false).Length == 0)
                {
                    long fieldValue = Convert.ToInt64(field.GetRawConstantValue());
                    if (!enumNames.ContainsKey(fieldValue))
                    {
                        enumNames.Add(fieldValue, field.Name);
                    }
                }
            }

            // Flag values are rendered bit by bit, so only single-bit members are looked up when
            // the value is non-zero.
            if (enumType.IsDefined(typeof(FlagsAttribute), false))
            {
                if (value == 0)
                {
                    return enumNames[0];
                }
                else
                {
                    // Bits are visited from lowest to highest, so output follows bit order, not
                    // declaration order.
                    for (int i = 0; i < 64; i++)
                    {
                        long bit = value & (1L << i);

                        if (bit != 0)
                        {
                            if (renderTypeName)
                            {
                                enumValues.Add(enumType.Name + "." + enumNames[bit]);
                            }
                            else
                            {
                                enumValues.Add(enumNames[bit]);
                            }
                        }
                    }
                    return string.Join(" ", enumValues.ToArray());
                }
            }
            else
            {
                // A non-flags value with no named member is written as its decimal number, e.g.
                // "7".
                if (!enumNames.ContainsKey(value))
                {
                    return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                if (renderTypeName)
                {
                    return enumType.Name + "." + enumNames[value];
                }
                else
                {
                    return enumNames[value];
                }
            }
        }
    }
}
