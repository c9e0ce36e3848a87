/*
 * Groups up to six advice targets under one advice group. The constructor sets only the group, so
 * any slot not assigned later stays a default AdviceTarget, whose method is null and whose
 * HasMethod returns false.
 */
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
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
using System.Xml.Serialization;
using System.Xml.Serialization.Configuration;
using System.Xml.XPath;

internal struct AdviceSlots
{
	public readonly AdviceGroup Group;

	public AdviceTarget Primary;

	public AdviceTarget Secondary;

	public AdviceTarget Tertiary;

	public AdviceTarget Quaternary;

	public AdviceTarget Quinary;

	public AdviceTarget Senary;

	public AdviceSlots(AdviceGroup adviceGroup)
	{
		this = default(AdviceSlots);
		Group = adviceGroup;
	}
}
