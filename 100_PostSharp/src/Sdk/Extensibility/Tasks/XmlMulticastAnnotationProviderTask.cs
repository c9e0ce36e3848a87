/*
 * Reads multicast annotations declared in XML project extension elements and yields them as
 * annotation instances. GetAnnotations walks each "Multicast" extension element and uses a nested
 * deserializer to turn its child elements into AnnotationInstance objects. CreateObject builds
 * each instance from the resolved constructor and records the element's file, line and column as
 * its origin. For multicast attribute types that have no AttributePriority attribute, it also adds
 * a priority equal to the element's position. SetAttribute turns each XML attribute into a typed
 * named argument, reporting errors for values it cannot handle, and nested child elements are
 * rejected.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Serialization;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Task that deserializes multicast attributes from the '.config' file any adds them to the list of
    /// annotations.
    /// </summary>
    internal class XmlMulticastAnnotationProviderTask : Task, IAnnotationProvider
    {
        /// <summary>
        /// Created in Initialize, which must run before GetAnnotations reads from it.
        /// </summary>
        private   XmlDeserializer deserializer;

        protected override void Initialize()
        {
            this.deserializer = new XmlDeserializer( this.Project );
        }


        /// <summary>
        /// An iterator, so no XML is deserialized until the caller starts enumerating. Results are
        /// cast to IAnnotationInstance, matching what CreateObject returns.
        /// </summary>
        public IEnumerator<IAnnotationInstance> GetAnnotations()
        {
            // Only extension elements with this local name and namespace are read; other extension
            // elements are ignored.
            foreach ( ProjectExtensionElement aspectsElement in this.Project.GetExtensionElements( "Multicast", "http://schemas.toolmaker.example/1.0/configuration" ) )
            {
                IEnumerator<object> annotationValues = this.deserializer.DeserializeElements( aspectsElement );
                while ( annotationValues.MoveNext() )
                {
                    yield return (IAnnotationInstance) annotationValues.Current;
                }
            }
        }

        /// <summary>
        /// Deserializer of multicast attributes from XML elements.
        /// </summary>
        private class XmlDeserializer : BaseXmlDeserializer
        {
            public XmlDeserializer( Project project )
                : base( project )
            {
                this.symAspectModule = Sdk.WeavingSymbols.SymAspectModule.GetInstance( project.Module, true );
            }


            private readonly SymAspectModule symAspectModule;
            /// <summary>
            /// Resolved on the first CreateObject call and reused for every later element.
            /// </summary>
            private ITypeSignature multicastAttributeType;

            protected override object CreateObject( MethodDefDeclaration constructor, XElement element, int elementPosition )
            {
                // The usage carries the element's file and position, so the annotation can be
                // traced back to its XML source.
                SymAspectUsage aspectUsage = this.CreateSymAspectUsage( constructor.DeclaringType, element );
                ModuleDeclaration module = this.Project.Module;

                AnnotationInstance instance = new AnnotationInstance( module.AssemblyManifest, constructor );

                // Add the Priority argument if we are in a case of multicast.
                if (this.multicastAttributeType == null)
                  this.multicastAttributeType = module.Cache.GetType(typeof (MulticastAttribute));
                // Only types assignable to MulticastAttribute get an implicit priority; other
                // annotations keep only their explicit named arguments.
                if (constructor.DeclaringType.Translate(module).IsAssignableTo(this.multicastAttributeType))
                {
                  XAttribute priority = element.Attribute(XName.Get("AttributePriority"));
                  // An explicit AttributePriority attribute is handled by SetAttribute like any
                  // other attribute. Without one, the element's position is used, so the element
                  // at position 2 gets AttributePriority = 2.
                  if (priority == null)
                  {
                    instance.Value.NamedArguments.Add(new MemberValuePair(MemberKind.Property, 0, "AttributePriority",
                      SerializedValue.GetValue(module.Cache.GetIntrinsic(IntrinsicType.Int32), elementPosition)));
                  }
                }

                SymAspectModule symAspectModule = SymAspectModule.GetInstance( module, true );
                // Links the origin-bearing usage to the instance that is returned.
                symAspectModule.SetSymAspectUsage( instance, aspectUsage );
                return instance;
            }


            /// <summary>
            /// Returns false; the deserializer does not support nested objects, and SetElement and
            /// GetObjectType throw NotSupportedException.
            /// </summary>
            protected override bool SupportsNestedObjects
            {
                get { return false; }
            }


            private SymAspectUsage CreateSymAspectUsage( TypeDefDeclaration aspectType, XElement element )
            {

                IXmlLineInfo lineInfo = element;
                // XElement implements IXmlLineInfo; if line information was not loaded, LineNumber
                // and LinePosition are 0.
                SymAspectOrigin origin = new SymAspectOrigin( element.GetFileName(), lineInfo.LineNumber, lineInfo.LinePosition );

                return this.symAspectModule.CreateSymAspectUsage( aspectType, origin );
            }


            protected override bool SetAttribute( object obj, XAttribute attribute, GenericMemberReference member, MemberKind memberKind,
                                                  ITypeSignature memberType, int memberIndex )
            {
                AnnotationValue annotation = (AnnotationValue) obj;
                object value = null;
                SerializationType serializationType;

                try
                {
                    // Member types that cannot be serialized surface here as ArgumentException or
                    // NotSupportedException. Both are caught below and reported as PS0168.
                    serializationType = SerializationType.GetSerializationType(memberType);

                    // Parse the value.
                    if ( !serializationType.TryParseValue( attribute.Value, out value ) )
                    {
                        CoreMessageSource.Instance.Write(attribute, SeverityType.Error, "PS0169", null,
                                                     attribute.Parent.Name.LocalName, attribute.Name.LocalName,
                                                     memberType, attribute.Value);
                        return false;
                    }
                }
                catch ( ArgumentException )
                {
                    serializationType = null;
                }
                catch ( NotSupportedException )
                {
                    serializationType = null;
                }

                // Reached only through the catch blocks, because a successful lookup that fails to
                // parse has already returned.
                if ( serializationType == null )
                {
                    CoreMessageSource.Instance.Write(attribute, SeverityType.Error, "PS0168", null,
                                                 attribute.Parent.Name.LocalName, attribute.Name.LocalName,
                                                 memberType);
                    return false;
                }

                // Add the named argument to the atttribute.
                annotation.NamedArguments.Add(
                    new MemberValuePair( memberKind, memberIndex, attribute.Name.LocalName,
                                         new SerializedValue( serializationType, value ) ) );

                return true;
            }

            protected override bool SetElement( object obj, XElement element, object childObject, GenericMemberReference member,
                                                MemberKind memberKind, ITypeSignature memberType, int memberIndex )
            {
                // Child elements are not accepted inside a multicast element.
                throw new NotSupportedException();
            }

            protected override ITypeSignature GetObjectType( object obj )
            {
                // Not supported either, because no nested objects are created that would need
                // their type looked up.
                throw new NotSupportedException();
            }
        }
    }
}
