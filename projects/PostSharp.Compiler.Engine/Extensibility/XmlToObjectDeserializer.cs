using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Configuration;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Reads a section of a project (an XML element) into an object of a type of the build-time domain, the way XAML
    /// writes objects: the element is the object; its attributes set properties (the value, evaluated by the project,
    /// converted to the property's type); a child element <c>Owner.Property</c> sets the property to the object of its
    /// child element, or adds the objects of its child elements to the collection the property holds; another child
    /// element is an object added to the object itself (a collection). The type of a child element is the one named by
    /// its local name in its XML namespace (<c>clr-namespace:Namespace;assembly:Assembly</c>). An element that cannot
    /// be read is reported (PSH014).
    /// </summary>
    public sealed class XmlToObjectDeserializer
    {
        private const string clrNamespacePrefix = "clr-namespace:";
        private const string assemblyPrefix = "assembly:";
        private readonly Project project;

        public XmlToObjectDeserializer( Project project )
        {
            this.project = project;
        }

        /// <summary>
        /// Reads an element into a new object of <paramref name="type"/>; <c>null</c> when it cannot be read (reported).
        /// </summary>
        /// <param name="type">The type of the object.</param>
        /// <param name="element">The element.</param>
        /// <param name="depth">The depth of the element below the section (the logging plug-in gives 0); not read.</param>
        public object DeserializeElement( TypeDefDeclaration type, XElement element, int depth )
        {
            try
            {
                return this.Deserialize( type.GetSystemType( null, null ), element );
            }
            catch ( Exception e ) when ( e is InvalidOperationException || e is FormatException || e is NotSupportedException ||
                                         e is ArgumentException || e is TargetInvocationException || e is MissingMethodException ||
                                         e is System.IO.IOException || e is TypeLoadException )
            {
                ConfigurationMessageSource.Instance.Write( element.ToMessageLocation(), SeverityType.Error, "PSH014", element.Name.LocalName,
                                                           type, e.InnerException?.Message ?? e.Message );
                return null;
            }
        }

        private object Deserialize( Type type, XElement element )
        {
            object value = Activator.CreateInstance( type );

            foreach ( XAttribute attribute in element.Attributes().Where( a => !a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.None ) )
            {
                PropertyInfo property = GetProperty( type, attribute.Name.LocalName );
                property.SetValue( value, this.ConvertValue( property.PropertyType, attribute.Value ) );
            }

            foreach ( XElement child in element.Elements() )
            {
                int dot = child.Name.LocalName.IndexOf( '.' );
                if ( dot < 0 )
                {
                    AddItem( value, this.Deserialize( this.GetElementType( child ), child ) );
                    continue;
                }

                PropertyInfo property = GetProperty( type, child.Name.LocalName.Substring( dot + 1 ) );
                object propertyValue = property.CanRead ? property.GetValue( value ) : null;

                if ( propertyValue is IEnumerable && !( propertyValue is string ) && ( !property.CanWrite || child.Elements().Count() != 1 ) )
                {
                    foreach ( XElement item in child.Elements() )
                        AddItem( propertyValue, this.Deserialize( this.GetElementType( item ), item ) );
                }
                else
                {
                    XElement item = child.Elements().SingleOrDefault();
                    property.SetValue( value, item != null ? this.Deserialize( this.GetElementType( item ), item ) : this.ConvertValue( property.PropertyType, child.Value ) );
                }
            }

            return value;
        }

        private static PropertyInfo GetProperty( Type type, string name )
        {
            PropertyInfo property = type.GetProperty( name, BindingFlags.Public | BindingFlags.Instance );
            if ( property == null )
                throw new InvalidOperationException( $"The type {type} has no property {name}." );

            return property;
        }

        private static void AddItem( object collection, object item )
        {
            MethodInfo add = collection.GetType().GetMethods( BindingFlags.Public | BindingFlags.Instance )
                                       .FirstOrDefault( m => m.Name == "Add" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsInstanceOfType( item ) );
            if ( add == null )
                throw new InvalidOperationException( $"The type {collection.GetType()} cannot hold a {item.GetType()}." );

            add.Invoke( collection, new[] { item } );
        }

        private object ConvertValue( Type type, string text )
        {
            string value = this.project.Evaluate( text );

            return type == typeof(string) ? value : TypeDescriptor.GetConverter( type ).ConvertFromString( null, CultureInfo.InvariantCulture, value );
        }

        private Type GetElementType( XElement element )
        {
            string xmlNamespace = element.Name.NamespaceName;
            string[] parts = xmlNamespace.Split( ';' );
            if ( !parts[0].StartsWith( clrNamespacePrefix, StringComparison.Ordinal ) || parts.Length != 2 ||
                 !parts[1].StartsWith( assemblyPrefix, StringComparison.Ordinal ) )
                throw new InvalidOperationException( $"The XML namespace {xmlNamespace} names no CLR namespace and assembly." );

            string typeName = parts[0].Substring( clrNamespacePrefix.Length ) + "." + element.Name.LocalName;
            Assembly assembly = Assembly.Load( parts[1].Substring( assemblyPrefix.Length ) );

            return assembly.GetType( typeName, true );
        }
    }
}
