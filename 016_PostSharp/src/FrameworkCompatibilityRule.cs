/*
 * Abstract base for rules that judge whether a source framework, described by its XML element, is
 * compatible with a target framework. IsCompatible returns a nullable bool, and the shown subclass
 * returns null when the rule does not apply to the given pair.
 */
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.SymbolStore;
using System.Dynamic;
using System.Linq.Expressions;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Permissions;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.Serialization.Configuration;
using System.Xml.XPath;

internal abstract class FrameworkCompatibilityRule
{
	public abstract TargetFrameworkBase SourceFramework { get; }

	public abstract TargetFrameworkBase TargetFramework { get; }

	public abstract bool? IsCompatible(TargetFrameworkBase sourceFramework, XElement sourceElement, TargetFrameworkBase targetFramework, XElement targetElement);

	protected FrameworkCompatibilityRule()
	{
	}
}
