/*
 * Builds, once per process, a fixed registry of target frameworks and two rule tables, forward and
 * backward, keyed by ordered framework pairs. The static constructor creates each framework
 * instance and lists the rules that mention it. It then expands both rule lists over every
 * source/target pair, so a later query is one dictionary lookup. The redirect queries walk the
 * rules stored for a pair in insertion order and stop at the first definite answer. Nothing is
 * modified after the constructor runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Versioning;
using System.Xml.Linq;

internal static class FrameworkCompatibility
{
	/// <summary>
	/// Maps each framework's GetIdentifier() value to its single instance; lookups use the default
	/// case-sensitive string comparer.
	/// </summary>
	private static ReadOnlyDictionary<string, TargetFrameworkBase> frameworksByIdentifier;
	/// <summary>
	/// Rules per (source, target) pair, in the order they were added; a pair with no applicable
	/// rule has no entry at all.
	/// </summary>
	private static ReadOnlyDictionary<Tuple<TargetFrameworkBase, TargetFrameworkBase>, IReadOnlyList<FrameworkCompatibilityRule>> forwardRulesByFrameworks;
	private static ReadOnlyDictionary<Tuple<TargetFrameworkBase, TargetFrameworkBase>, IReadOnlyList<FrameworkCompatibilityRule>> backwardRulesByFrameworks;
	static FrameworkCompatibility()
	{
		List<TargetFrameworkBase> frameworks = new List<TargetFrameworkBase>();
		List<FrameworkCompatibilityRule> backwardRules = new List<FrameworkCompatibilityRule>();
		List<FrameworkCompatibilityRule> forwardRules = new List<FrameworkCompatibilityRule>();
		// Rules below reference these instances, and the pair keys in both tables are built from
		// the same objects.
		TargetFrameworkBase netCore = new NetCoreTarget();
		TargetFrameworkBase netStandard = new NetStandardTarget();
		TargetFrameworkBase portable = new PortableTarget();
		TargetFrameworkBase monoTouch = new MonoTouchTarget();
		TargetFrameworkBase monoAndroid = new MonoAndroidTarget();
		TargetFrameworkBase universalApp = new UniversalAppTarget();
		TargetFrameworkBase windows81 = new Windows81Target();
		TargetFrameworkBase windowsPhoneApp = new WindowsPhoneAppTarget();
		TargetFrameworkBase xamarinIos = new XamarinIosTarget();
		frameworks.Add(netCore);
		// For a given pair, the order of these Add calls is the order in which rules are tried, so
		// an earlier rule that returns a non-null answer hides later ones.
		backwardRules.Add(new FrameworkVersionRule(netCore, null, null));
		backwardRules.Add(new FrameworkRedirectRule(netCore, netStandard, null, null));
		forwardRules.Add(new FrameworkVersionRule(netCore, null, null));
		frameworks.Add(netStandard);
		backwardRules.Add(new FrameworkVersionRule(netStandard, null, null));
		forwardRules.Add(new FrameworkVersionRule(netStandard, null, null));
		frameworks.Add(portable);
		backwardRules.Add(new FrameworkVersionRule(portable, null, null));
		// Applies only to the (portable, netStandard) pair, and only while both project versions
		// lie between 4.0 and 4.5 inclusive; see FrameworkRedirectRule.IsCompatible.
		backwardRules.Add(new FrameworkRedirectRule(portable, netStandard, new Version(4, 0), new Version(4, 5)));
		backwardRules.Add(new FrameworkMappingRule(portable, new Version(4, 0), new Version(4, 6), netStandard, new Version(4, 5, 1), null));
		forwardRules.Add(new FrameworkVersionRule(portable, null, null));
		forwardRules.Add(new ProfileFrameworkMatcher(portable, null));
		frameworks.Add(monoTouch);
		backwardRules.Add(new FrameworkMappingRule(monoTouch, new Version(1, 0), new Version(1, 0), netStandard, new Version(4, 0), null));
		forwardRules.Add(new FrameworkVersionRule(monoTouch, null, null));
		frameworks.Add(monoAndroid);
		backwardRules.Add(new FrameworkMappingRule(monoAndroid, null, null, netStandard, new Version(4, 0), null));
		forwardRules.Add(new FrameworkVersionRule(monoAndroid, null, null));
		frameworks.Add(universalApp);
		backwardRules.Add(new FrameworkMappingRule(universalApp, new Version(4, 0), new Version(5, 0), netStandard, new Version(4, 0), null));
		forwardRules.Add(new FrameworkMappingRule(universalApp, new Version(4, 0), new Version(5, 0), windows81, new Version(8, 0), null));
		forwardRules.Add(new FrameworkVersionRule(universalApp, null, null));
		frameworks.Add(windows81);
		backwardRules.Add(new FrameworkMappingRule(windows81, new Version(8, 0), new Version(8, 1), netStandard, new Version(4, 5), null));
		forwardRules.Add(new FrameworkVersionRule(windows81, null, null));
		frameworks.Add(windowsPhoneApp);
		backwardRules.Add(new FrameworkMappingRule(windowsPhoneApp, new Version(8, 1), new Version(8, 1), netStandard, new Version(4, 5), null));
		forwardRules.Add(new FrameworkVersionRule(windowsPhoneApp, null, null));
		frameworks.Add(xamarinIos);
		backwardRules.Add(new FrameworkMappingRule(xamarinIos, new Version(1, 0), new Version(1, 0), netStandard, new Version(4, 0), null));
		forwardRules.Add(new FrameworkVersionRule(xamarinIos, null, null));
		// ToDictionary throws if two frameworks report the same identifier, so identifiers must be
		// unique.
		frameworksByIdentifier = new ReadOnlyDictionary<string, TargetFrameworkBase>(frameworks.ToDictionary((TargetFrameworkBase framework) => framework.GetIdentifier()));
		forwardRulesByFrameworks = new ReadOnlyDictionary<Tuple<TargetFrameworkBase, TargetFrameworkBase>, IReadOnlyList<FrameworkCompatibilityRule>>(ComputeRulesForCombinations(frameworks, forwardRules).ToDictionary((Tuple<TargetFrameworkBase, TargetFrameworkBase, IReadOnlyList<FrameworkCompatibilityRule>> entry) => Tuple.Create(entry.Item1, entry.Item2), (Tuple<TargetFrameworkBase, TargetFrameworkBase, IReadOnlyList<FrameworkCompatibilityRule>> entry) => entry.Item3));
		backwardRulesByFrameworks = new ReadOnlyDictionary<Tuple<TargetFrameworkBase, TargetFrameworkBase>, IReadOnlyList<FrameworkCompatibilityRule>>(ComputeRulesForCombinations(frameworks, backwardRules).ToDictionary((Tuple<TargetFrameworkBase, TargetFrameworkBase, IReadOnlyList<FrameworkCompatibilityRule>> entry) => Tuple.Create(entry.Item1, entry.Item2), (Tuple<TargetFrameworkBase, TargetFrameworkBase, IReadOnlyList<FrameworkCompatibilityRule>> entry) => entry.Item3));
	}
	/// <summary>
	/// Expands each rule to every pair it applies to: a null SourceFramework or TargetFramework
	/// matches any framework. Rules form the outer loop and GroupBy keeps element order, so each
	/// pair's list follows the input rule order. Example: FrameworkRedirectRule(netCore,
	/// netStandard) yields exactly one pair, (netCore, netStandard).
	/// </summary>
	private static IEnumerable<Tuple<TargetFrameworkBase, TargetFrameworkBase, IReadOnlyList<FrameworkCompatibilityRule>>> ComputeRulesForCombinations(IEnumerable<TargetFrameworkBase> allFrameworks, IEnumerable<FrameworkCompatibilityRule> rules)
	{
		return from rule in rules
			from sourceFramework in allFrameworks
			from targetFramework in allFrameworks
			where (rule.SourceFramework == null || rule.SourceFramework == sourceFramework) && (rule.TargetFramework == null || rule.TargetFramework == targetFramework)
			let combination = new
			{
				SourceFramework = sourceFramework,
				TargetFramework = targetFramework,
				Rule = rule
			}
			group combination by Tuple.Create(combination.SourceFramework, combination.TargetFramework) into rulesForPair
			select Tuple.Create(rulesForPair.Key.Item1, rulesForPair.Key.Item2, (IReadOnlyList<FrameworkCompatibilityRule>)rulesForPair.Select(item => item.Rule).ToList().AsReadOnly());
	}
	/// <summary>
	/// True only when the identifier is registered and at least one of that framework's supported
	/// ranges contains the version; an unknown identifier gives false.
	/// </summary>
	public static bool IsSupportedFramework(FrameworkName framework)
	{
		TargetFrameworkBase targetFramework = FindFramework(framework.Identifier);
		return targetFramework != null && targetFramework.GetSupportedVersions().Any((VersionRange range) => range.Contains(framework.Version));
	}
	/// <summary>
	/// Returns null for an unregistered identifier, because TryGetValue leaves result at its
	/// default.
	/// </summary>
	public static TargetFrameworkBase FindFramework(string value)
	{
		TargetFrameworkBase result;
		frameworksByIdentifier.TryGetValue(value, out result);
		return result;
	}
	/// <summary>
	/// The first parameter becomes the first item of the lookup key and fills the rule's source
	/// slot, the reverse of the parameter names in IsCompatible. Returns false when no rule covers
	/// the pair or every rule returns null; otherwise the first non-null answer decides.
	/// </summary>
	public static bool TryGetBackwardRedirect(TargetFrameworkBase targetFramework, XElement targetProjectProperties, TargetFrameworkBase sourceFramework, XElement sourceProjectProperties)
	{
		IReadOnlyList<FrameworkCompatibilityRule> rules;
		if (!FrameworkCompatibility.backwardRulesByFrameworks.TryGetValue(Tuple.Create(targetFramework, sourceFramework), out rules))
		{
			return false;
		}
		foreach (FrameworkCompatibilityRule current in rules)
		{
			bool? flag = current.IsCompatible(targetFramework, targetProjectProperties, sourceFramework, sourceProjectProperties);
			if (flag != null)
			{
				return flag.Value;
			}
		}
		return false;
	}
	/// <summary>
	/// Same walk as TryGetBackwardRedirect, but over the forward table.
	/// </summary>
	public static bool TryGetForwardRedirect(TargetFrameworkBase targetFramework, XElement targetProjectProperties, TargetFrameworkBase sourceFramework, XElement sourceProjectProperties)
	{
		IReadOnlyList<FrameworkCompatibilityRule> rules;
		if (!FrameworkCompatibility.forwardRulesByFrameworks.TryGetValue(Tuple.Create(targetFramework, sourceFramework), out rules))
		{
			return false;
		}
		foreach (FrameworkCompatibilityRule current in rules)
		{
			bool? flag = current.IsCompatible(targetFramework, targetProjectProperties, sourceFramework, sourceProjectProperties);
			if (flag != null)
			{
				return flag.Value;
			}
		}
		return false;
	}
}
