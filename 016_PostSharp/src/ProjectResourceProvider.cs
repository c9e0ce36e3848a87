/*
 * Supplies named objects declared as child elements of the project's extension elements.
 * GetResources walks each extension element that matches a name and namespace and chains the
 * resources found in each one. EnumerateResourcesFromElement turns each child element with a Name
 * attribute into a ProjectResource by deserializing it with ResourceElementSerializer, which
 * creates the element's type by reflection through a parameterless instance. Problems are written
 * as errors through CoreMessageSource, and the offending child is skipped; enumeration does not
 * stop.
 */
using System;
using System.Collections.Generic;
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Serialization;

sealed class ProjectResourceProvider : Task, IProjectResourceProvider, IService
{
	#region IProjectResourceProvider Members

	/// <summary>
	/// This is a lazy iterator: nothing is read until the caller calls MoveNext. Resources come out
	/// in document order, extension element by extension element.
	/// </summary>
	public IEnumerator<ProjectResource> GetResources(string elementName, string configurationNamespace)
	{
		foreach (
			ProjectExtensionElement elementNode in
				this.Project.GetExtensionElements(elementName, configurationNamespace))
		{
			IEnumerator<ProjectResource> resources = EnumerateResourcesFromElement(elementNode);
			while (resources.MoveNext())
				yield return resources.Current;
		}
	}

	static IEnumerator<ProjectResource> EnumerateResourcesFromElement(ProjectExtensionElement elementNode)
	{
		ProjectElementSerializer serializer = new ResourceElementSerializer(elementNode);

		foreach (System.Xml.XmlNode node in elementNode.XmlElement.ChildNodes)
		{
			switch (node.NodeType)
			{
				case System.Xml.XmlNodeType.Element:
					System.Xml.XmlElement child = (System.Xml.XmlElement) node;
					string resourceName = child.GetAttribute("Name");

					// GetAttribute returns an empty string when Name is absent, so a missing or
					// blank name gives PS0174 and the child is skipped.
					if (string.IsNullOrWhiteSpace(resourceName))
					{
						CoreMessageSource.Instance.Write(MessageLocation.Explicit(elementNode.FileName), SeverityType.Error, "PS0174",
						                                 elementNode.XmlElement.Name, child.LocalName, string.Empty);
					}
					else
					{
						// Each child gets a fresh warnings list, so one child's warnings are never
						// reported for another. The warnings are written only when Deserialize
						// returns null.
						List<string> warnings = new List<string>();
						object o = serializer.Deserialize(child, warnings);
						if (o != null)
						{
							yield return new ProjectResource(resourceName, o);
						}
						else
						{
							foreach (string warning in warnings)
							{
								CoreMessageSource.Instance.Write(MessageLocation.Explicit(elementNode.FileName), SeverityType.Error, "PS0175",
								                                 elementNode.XmlElement.Name, resourceName, warning);
							}
						}
					}

					break;
				// Text, comments and whitespace between resource elements are passed over. Any
				// other node type, such as a processing instruction or CDATA, is reported as
				// PS0160.
				case System.Xml.XmlNodeType.Attribute:
				case System.Xml.XmlNodeType.Text:
				case System.Xml.XmlNodeType.Comment:
				case System.Xml.XmlNodeType.Whitespace:
				case System.Xml.XmlNodeType.SignificantWhitespace:
					break;
				default:
					CoreMessageSource.Instance.Write(MessageLocation.Explicit(elementNode.FileName), SeverityType.Error, "PS0160",
					                                 node.NodeType);
					break;
			}
		}
	}

	sealed class ResourceElementSerializer : ProjectElementSerializer
	{
		private readonly ProjectExtensionElement projectExtensionElement;

		public ResourceElementSerializer(ProjectExtensionElement projectExtensionElement)
		{
			this.projectExtensionElement = projectExtensionElement;
		}

		/// <summary>
		/// Name is the resource key read by EnumerateResourcesFromElement, not a member of the
		/// created object, so it is left out of deserialization.
		/// </summary>
		public override bool IsAttributeIgnored(System.Xml.XmlAttribute xmlAttribute)
		{
			return xmlAttribute.Name == "Name";
		}

		/// <summary>
		/// Creating XML elements throws, so this serializer can only read resources, never write
		/// them.
		/// </summary>
		public override System.Xml.XmlElement CreateXmlElement(string elementName, string @namespace)
		{
			throw new NotSupportedException();
		}


		/// <summary>
		/// The assembly named by namespaceAssemblyName is loaded without throwing. The type is then
		/// looked up as namespaceName plus a dot plus name, or as name alone when the namespace is
		/// empty; for example "My.Ns" and "Foo" give "My.Ns.Foo". Each failure writes PS0175 and
		/// returns null.
		/// </summary>
		public override object CreateObject(string name, string namespaceName, string namespaceAssemblyName,
		                                    IList<string> warnings)
		{
			System.Reflection.Assembly assemblyContainingType =
				AssemblyLoadHelper.LoadAssemblyFromName(
					AssemblyNameWrapper.GetWrapper(namespaceAssemblyName), BindingOptions.DontThrowException);
			if (assemblyContainingType == null)
			{
				CoreMessageSource.Instance.Write(MessageLocation.Explicit(this.projectExtensionElement.FileName), SeverityType.Error,
				                                 "PS0175", this.projectExtensionElement.XmlElement.Name, name,
				                                 string.Format("Cannot load assembly '{0}'.", namespaceAssemblyName)
					                          );

				return null;
			}

			string fullTypeName = string.IsNullOrEmpty(namespaceName) ? name : namespaceName + "." + name;

			Type type = assemblyContainingType.GetType(fullTypeName, false);
			if (type == null)
			{
				CoreMessageSource.Instance.Write(MessageLocation.Explicit(this.projectExtensionElement.FileName), SeverityType.Error,
				                                 "PS0175", this.projectExtensionElement.XmlElement.Name, name,
				                                 string.Format("Cannot find type '{1}' in assembly '{0}'.",
				                                               namespaceAssemblyName, fullTypeName));

				return null;
			}

			// Any exception from the parameterless constructor becomes a PS0175 message and a null
			// result instead of propagating to the enumerator.
			object result;
		    try
		    {
		        result = Activator.CreateInstance(type);
		    }
		    catch (Exception ex)
		    {
		        CoreMessageSource.Instance.Write(MessageLocation.Explicit(this.projectExtensionElement.FileName), SeverityType.Error,
		                                         "PS0175", this.projectExtensionElement.XmlElement.Name, name,
		                                         string.Format("Cannot instantiate type '{0}': {1}", fullTypeName,
		                                                       ex.Message));
		        result = null;
		    }
		    return result;
		}
	}

	#endregion
}
