/*
 * Turns child elements of a project extension element into annotation values that describe custom
 * attributes. EnumerateAnnotations walks the children lazily and checks each element's condition.
 * It descends into configuration When elements whose condition holds, and sends every other
 * surviving element to TryCreateAnnotationValue. That method maps the element's namespace and
 * local name to an attribute type in the project's domain, requires a parameterless constructor,
 * and converts each XML attribute into a named field or property argument. Subclasses decide how
 * the annotation value is built and may claim or veto individual XML attributes. Errors are
 * written through CoreMessageSource and the element yields nothing.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Configuration;
using PostSharp.Sdk.Serialization;

abstract class XmlAnnotationTask : Task
{
	protected IEnumerator<ElementAnnotation> EnumerateAnnotations(ProjectExtensionElement elementNode)
	{
		// The recursion starts at the extension element itself. Nested When elements re-enter the
		// private overload with the When element as the parent.
		return this.EnumerateAnnotations(elementNode, elementNode.XmlElement);
	}


	private IEnumerator<ElementAnnotation> EnumerateAnnotations(ProjectExtensionElement elementNode,
	                                                            XmlElement element)
	{
		// The index counts all child nodes, including whitespace and comments, and is passed on as
		// the annotation's sequence. Inside a When element it restarts at zero.
		for (int i = 0; i < element.ChildNodes.Count; i++)
		{
			XmlNode childNode = element.ChildNodes[i];

			switch (childNode.NodeType)
			{
				case XmlNodeType.Element:
					XmlElement childElement = (XmlElement) childNode;

					if (childElement.NamespaceURI == "http://schemas.postsharp.org/1.0/configuration" &&
					    childElement.LocalName == "When")
					{
						// A When element whose condition fails drops every annotation beneath it.
						// Otherwise its children are yielded as if they sat at this level.
						if (!this.Project.IsWhenExpessionSatisfied(childElement))
							continue;

						IEnumerator<ElementAnnotation> nestedAnnotations = this.EnumerateAnnotations(elementNode, childElement);
						while (nestedAnnotations.MoveNext())
							yield return nestedAnnotations.Current;
					}
					else
					{
						if (!this.Project.IsWhenExpessionSatisfied(childElement))
							continue;

						IAnnotationValue annotationValue = this.TryCreateAnnotationValue(elementNode, childElement, i);
						if (annotationValue != null)
							yield return new ElementAnnotation((XmlElement) childNode, annotationValue);
					}
					break;

				case XmlNodeType.Attribute:
				case XmlNodeType.Text:
				case XmlNodeType.Comment:
				case XmlNodeType.Whitespace:
				case XmlNodeType.SignificantWhitespace:
					break;

				default:
					CoreMessageSource.Instance.Write(MessageLocation.Explicit(elementNode.FileName), SeverityType.Error, "PS0160", childNode.NodeType);
					break;
			}
		}
		yield break;
	}


	/// <summary>
	/// Returning true makes TryCreateAnnotationValue pass over the attribute without looking for a
	/// field or property of that name.
	/// </summary>
	protected virtual bool IsAttributeHandled(XmlAttribute attribute)
	{
		return false;
	}

	/// <summary>
	/// Returning false makes TryCreateAnnotationValue return null for the whole element; any
	/// message is left to the override.
	/// </summary>
	protected virtual bool IsAttributeAllowed( ProjectExtensionElement elementNode, XmlAttribute attribute)
	{
		return true;
	}

	/// <summary>
	/// Called once per element, after the type and constructor resolve. Named arguments are then
	/// appended to the returned value's NamedArguments.
	/// </summary>
	protected abstract AnnotationValue CreateAnnotationValue(IMethod constructor, int sequence);

	private IAnnotationValue TryCreateAnnotationValue(ProjectExtensionElement elementNode, XmlElement attributeNode, int sequence)
	{
		string libraryName;
		string namespaceName;
		if (!ProjectElementSerializer.TryParseNamespace(attributeNode.NamespaceURI, out libraryName, out namespaceName))
		{
			CoreMessageSource.Instance.Write(MessageLocation.Explicit(elementNode.FileName), SeverityType.Error, "PS0161", elementNode.XmlElement.Name, attributeNode.NamespaceURI);
			return null;
		}

		string[] possibleNames;

		// The name is tried as written and, unless it already ends in "Attribute", also with that
		// suffix. For example, Trace tries Trace and then TraceAttribute, and the first type found
		// wins.
		if (attributeNode.LocalName.EndsWith("Attribute"))
		{
			possibleNames = new[] {attributeNode.LocalName};
		}
		else
		{
			possibleNames = new[] { attributeNode.LocalName, attributeNode.LocalName + "Attribute" };
		}

		string[] fullyQuallifiedNames = new string[possibleNames.Length];
		TypeDefDeclaration attributeType = null;

		for (int i = 0; i < possibleNames.Length; i++)
		{
			string possibleName = possibleNames[i];

			// Each candidate is formed as the type name, a comma, then namespaceName, with
			// libraryName and a dot put in front when libraryName is non-empty. Both values come
			// from TryParseNamespace on the element's namespace URI.
			if (string.IsNullOrEmpty(libraryName))
			{
				fullyQuallifiedNames[i] = possibleName + ", " + namespaceName;
			}
			else
			{
				fullyQuallifiedNames[i] = libraryName + "." + possibleName + ", " + namespaceName;
			}

			attributeType =
			 this.Project.Domain.FindTypeDefinition(fullyQuallifiedNames[i], BindingOptions.DontThrowException);

			if (attributeType != null)
				break;
		}


		// Only the first candidate name appears in PS0201, even when two were tried.
		if (attributeType == null)
		{
			CoreMessageSource.Instance.Write(MessageLocation.Explicit(elementNode.FileName), SeverityType.Error, "PS0201", elementNode.XmlElement.Name, attributeNode.NamespaceURI, fullyQuallifiedNames[0]);
			return null;
		}


		// Only a parameterless constructor is accepted, because XML attributes here become named
		// arguments, never constructor arguments.
		MethodDefDeclaration constructor = (MethodDefDeclaration) attributeType.Methods.GetMethod(".ctor", BindingOptions.DontThrowException, m => m.ParameterCount == 0);

		if (constructor == null)
		{
			CoreMessageSource.Instance.Write(MessageLocation.Explicit(elementNode.FileName), SeverityType.Error, "PS0165", elementNode.XmlElement.Name, attributeNode.LocalName);
			return null;
		}


		AnnotationValue annotationValue = this.CreateAnnotationValue(constructor.Translate(this.Project.Module), sequence);
		ITypeSignature annotationType = attributeType.Translate(this.Project.Module);


		// Named arguments are numbered from 1 in attribute order, and skipped attributes do not
		// consume a number.
		int argumentCounter = 1;
		foreach (XmlAttribute propertyOrFieldAttributeNode in attributeNode.Attributes)
		{
			if (propertyOrFieldAttributeNode.NamespaceURI == "http://www.w3.org/2000/xmlns/")
			{
				// This is a namespace declaration
				continue;
			}

			// In the configuration namespace only Condition is passed over. Any other attribute
			// there is reported as PS0206 and rejects the element.
			if (propertyOrFieldAttributeNode.NamespaceURI == "http://schemas.postsharp.org/1.0/configuration")
			{
				if (propertyOrFieldAttributeNode.LocalName == "Condition")
					continue;

				CoreMessageSource.Instance.Write(MessageLocation.Explicit(elementNode.FileName), SeverityType.Error, "PS0206",
												 elementNode.XmlElement.Name, attributeNode.Name, propertyOrFieldAttributeNode.LocalName);
				return null;
			}

			// Subclass-handled attributes are checked before the empty-namespace rule, so a
			// handler can accept attributes from other namespaces.
			if (this.IsAttributeHandled(propertyOrFieldAttributeNode))
				continue;



			if (!string.IsNullOrEmpty(propertyOrFieldAttributeNode.NamespaceURI))
			{
				CoreMessageSource.Instance.Write(MessageLocation.Explicit(elementNode.FileName), SeverityType.Error, "PS0167",
				                                 elementNode.XmlElement.Name, propertyOrFieldAttributeNode.NamespaceURI,
				                                 attributeNode.Name, propertyOrFieldAttributeNode.LocalName);
				return null;
			}

			if (!this.IsAttributeAllowed(elementNode, propertyOrFieldAttributeNode))
				return null;


			// Find a field or property of that name.
			MemberKind kind;
			ITypeSignature type;

			// A field takes precedence over a property of the same name. Member types are resolved
			// against the translated attribute type.
			GenericFieldReference field = attributeType.FindField(propertyOrFieldAttributeNode.LocalName);
			if (field != null)
			{
				kind = MemberKind.Field;
				type = field.GetFieldType(annotationType);
			}
			else
			{
				GenericPropertyReference property = attributeType.FindProperty(propertyOrFieldAttributeNode.LocalName);
				if (property != null)
				{
					kind = MemberKind.Property;
					type = property.GetPropertyType(annotationType);
				}
				else
				{
					CoreMessageSource.Instance.Write(MessageLocation.Explicit(elementNode.FileName), SeverityType.Error, "PS0166", elementNode.XmlElement.Name, attributeNode.LocalName, propertyOrFieldAttributeNode.LocalName);
					return null;
				}
			}


			object value = null;
			SerializationType serializationType;
			// An ArgumentException or NotSupportedException from this block leaves
			// serializationType null, which is reported below as PS0168. A value that fails to
			// parse is reported as PS0169 instead.
			try {
				serializationType = SerializationType.GetSerializationType(type);
				if (!serializationType.TryParseString(propertyOrFieldAttributeNode.Value, out value))
				{
					CoreMessageSource.Instance.Write(MessageLocation.Explicit(elementNode.FileName), SeverityType.Error, "PS0169", elementNode.XmlElement.Name, attributeNode.LocalName, propertyOrFieldAttributeNode.LocalName, type, propertyOrFieldAttributeNode.Value);
					return null;
				}
			}
			catch (ArgumentException)
			{
				serializationType = null;
			}			
			catch( NotSupportedException )
			{
				serializationType = null;
			}

		    if (serializationType == null)
		    {
		        CoreMessageSource.Instance.Write(MessageLocation.Explicit(elementNode.FileName), SeverityType.Error, "PS0168",
		                                         elementNode.XmlElement.Name, attributeNode.LocalName,
		                                         propertyOrFieldAttributeNode.LocalName, type);
		        return null;
		    }


		    // Add the parameter.
			annotationValue.NamedArguments.Add(new MemberValuePair(kind, argumentCounter, propertyOrFieldAttributeNode.LocalName, new SerializedValue(serializationType, value)));

			argumentCounter++;
		}
		return annotationValue;
	}

	/// <summary>
	/// Represents an annotation (a custom attribute) created from a given XML node.
	/// </summary>

	protected class ElementAnnotation
	{
		XmlElement xmlElement;
		IAnnotationValue annotationReference;

		/// <summary>
		/// Pairs the child element with the value that TryCreateAnnotationValue built from it.
		/// </summary>
		public ElementAnnotation(XmlElement xmlElement, IAnnotationValue o)
		{
			this.Element = xmlElement;
			this.AnnotationValue = o;
		}

		public XmlElement Element
		{
			get { return this.xmlElement; }
			private set { this.xmlElement = value; }
		}

		public IAnnotationValue AnnotationValue
		{
			get { return this.annotationReference; }
			private set { this.annotationReference = value; }
		}

	}

}
