/*
 * Builds the built-in default configuration as an in-memory object graph. It holds four named,
 * numbered phases and three path properties. It also holds a plug-in search path that refers back
 * to those properties, and a catalog of task types, each with the phase it belongs to and the
 * other task types it depends on. It ends with two target platforms and four named assembly
 * binding policy sets. GetApplicationConfiguration assembles everything in one object initializer
 * and calls three private helpers for the longer reflection policy lists. The class holds no state
 * and nothing is cached between calls, so call order does not matter.
 */
namespace PostSharp.Sdk.Extensibility.Configuration
{
	/// <summary>
	/// Initialized configuration data.
	/// </summary>
	internal static class ApplicationConfigurationData
	{
		/// <summary>
		/// Each call returns a newly built ApplicationConfiguration, including new collections from
		/// the three helper methods, so a caller that changes the result does not affect what later
		/// callers get. Nothing is read from files or the environment here: placeholder strings
		/// such as {$PostSharpDirectory} are stored exactly as written, not resolved.
		/// </summary>
		public static ApplicationConfiguration GetApplicationConfiguration()
		{
			// The four phase names are matched by string in the task type entries below, so
			// renaming a phase means renaming it in every task that names it. Each task type pairs
			// a name with a delegate that ignores its IExpressionEvaluator argument and returns a
			// new task, plus an optional phase. Five entries give no phase:
			// ModuleAnnotationProvider, AspectInfrastructure.SerializationHook and the three
			// aspect weaver plug-ins. Each of those five is listed as a dependency of another
			// entry. Every dependency name matches a task type defined in this list, and some
			// cross phases, for example AutoDetect in Analyze depends on DisableMessages in Load.
			return new ApplicationConfiguration
			{
				Phases = new PhaseConfigurationCollection()
				{
					new PhaseConfiguration("Load", 10),
					new PhaseConfiguration("Analyze", 20),
					new PhaseConfiguration("Transform", 30),
					new PhaseConfiguration("Generate", 40)
				},
				Properties = new PropertyConfigurationCollection()
				{
					new PropertyConfiguration()
					{
						// The search path entries below refer to these properties through
						// {$PlugInDirectory}, {$UserPlugInDirectory} and {$ResolvedReferences}, so
						// a property rename must be mirrored there. The first two values are built
						// from other placeholders, {$PostSharpDirectory} and
						// {$ApplicationDataDirectory}, which are not defined in this list.
						// ResolvedReferences is used through the File property of its search path
						// entry rather than the constructor argument the two directory entries
						// use.
						Name = "PlugInDirectory",
						Value = @"{$PostSharpDirectory}\..\PlugIns",
					},
					new PropertyConfiguration()
					{
						Name = "UserPlugInDirectory",
						Value = @"{$ApplicationDataDirectory}\PostSharp 2.1\PlugIns"
					},
					new PropertyConfiguration()
					{
						Name = "ResolvedReferences",
						Value = ""
					}
				},
				SearchPath = new SearchPathConfigurationCollection()
				{
					new SearchPathConfiguration("{$PlugInDirectory}"),
					new SearchPathConfiguration("{$UserPlugInDirectory}"),
					new SearchPathConfiguration() { File = "{$ResolvedReferences}" }
				},
				TaskTypes = new TaskTypeConfigurationCollection()
				{
					new TaskTypeConfiguration("Compile", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.Extensibility.Tasks.CompileTask();}, "Generate"),
					new TaskTypeConfiguration("Verify", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.Extensibility.Tasks.VerifyTask();}, "Generate")
						{Dependencies = new DependencyConfigurationCollection { new DependencyConfiguration("Compile", false), }},
					new TaskTypeConfiguration("MulticastAttribute", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.Extensibility.Tasks.MulticastAttributeTask();}, "Analyze")
						{Dependencies = new DependencyConfigurationCollection { new DependencyConfiguration("AnnotationRepository"), }},
					new TaskTypeConfiguration("AnnotationRepository", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.Extensibility.Tasks.AnnotationRepositoryTask();}, "Analyze")
						{Dependencies = new DependencyConfigurationCollection { new DependencyConfiguration("ModuleAnnotationProvider"), new DependencyConfiguration("TypeHierarchyAnalysis"), new DependencyConfiguration("IndexGenericInstances"), }},
					new TaskTypeConfiguration("AutoDetect", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.Extensibility.Tasks.AutoDetectTask();}, "Analyze")
						{Dependencies = new DependencyConfigurationCollection { new DependencyConfiguration("AnnotationRepository"), new DependencyConfiguration("MulticastAttribute"), new DependencyConfiguration("Globals"), new DependencyConfiguration("DisableMessages"), }},
					new TaskTypeConfiguration("ModuleAnnotationProvider", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.Extensibility.Tasks.ModuleAnnotationProvider();}),
					new TaskTypeConfiguration("TypeHierarchyAnalysis", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.Extensibility.Tasks.TypeHierarchyTask();}, "Analyze"),
					new TaskTypeConfiguration("IndexGenericInstances", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.Extensibility.Tasks.IndexGenericInstancesTask();}, "Analyze"),
					new TaskTypeConfiguration("IndexTypeDefMemberRefs", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.Extensibility.Tasks.IndexTypeDefMemberRefsTask();}, "Analyze"),
					new TaskTypeConfiguration("IndexUsages", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.Extensibility.Tasks.IndexUsagesTask();}, "Analyze"),
					new TaskTypeConfiguration("CodeWeaver", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.CodeWeaver.WeaverTask();}, "Transform")
						{Dependencies = new DependencyConfigurationCollection { new DependencyConfiguration("IndexUsages"), new DependencyConfiguration("ImplementationBoundAttributes"), new DependencyConfiguration("IndexTypeDefMemberRefs"), }},
					new TaskTypeConfiguration("Remove", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.Extensibility.Tasks.RemoveTask();}, "Generate")
						{Dependencies = new DependencyConfigurationCollection { new DependencyConfiguration("Compile") { Position = DependencyPosition.After }, }},
					new TaskTypeConfiguration("Globals", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.Extensibility.Tasks.GlobalsTask();}, "Analyze"),
					new TaskTypeConfiguration("ImplementationBoundAttributes", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.Extensibility.Tasks.ImplementationBoundAttributesTask();}, "Analyze")
						{Dependencies = new DependencyConfigurationCollection { new DependencyConfiguration("AnnotationRepository"), }},
					new TaskTypeConfiguration("DisableMessages", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.Extensibility.Tasks.DisableMessagesTask();}, "Load"),
					new TaskTypeConfiguration("WriteWeavingSymbols", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.WeavingSymbols.WriteWeavingSymbolsTask();}, "Generate"),
					new TaskTypeConfiguration("Watermark", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.Extensibility.Tasks.WatermarkTask();}, "Transform"),
					new TaskTypeConfiguration("ValidateAnnotations", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.Extensibility.Tasks.ValidateAnnotationsTask();}, "Analyze")
						{Dependencies = new DependencyConfigurationCollection { new DependencyConfiguration("AnnotationRepository"), }},
					new TaskTypeConfiguration("AspectInfrastructure", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.AspectInfrastructure.AspectInfrastructureTask();}, "Transform")
						{Dependencies = new DependencyConfigurationCollection { new DependencyConfiguration("CodeWeaver", false) { Position = DependencyPosition.After }, new DependencyConfiguration("AspectInfrastructure.SerializationHook"), new DependencyConfiguration("ImplementationBoundAttributes"), }},
					new TaskTypeConfiguration("AspectInfrastructure.SerializationHook", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.AspectInfrastructure.Events.SerializationHook();}),
					new TaskTypeConfiguration("AspectWeaver", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.AspectWeaver.AspectWeaverTask();}, "Transform")
						{Dependencies = new DependencyConfigurationCollection { new DependencyConfiguration("AspectInfrastructure") { Position = DependencyPosition.After }, new DependencyConfiguration("Remove") { Position = DependencyPosition.After }, new DependencyConfiguration("AnnotationRepository"), new DependencyConfiguration("IndexUsages"), new DependencyConfiguration("PostSharp.Aspects.BuiltInAspectWeaverPlugIn"), new DependencyConfiguration("PostSharp.Aspects.FallbackAspectWeaverPlugIn1"), new DependencyConfiguration("PostSharp.Aspects.FallbackAspectWeaverPlugIn2"), new DependencyConfiguration("CodeWeaver", false) { Position = DependencyPosition.After }, }},
					new TaskTypeConfiguration("AdviceAnalyzer", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.AspectWeaver.AdviceAnalyzerTask();}, "Analyze")
						{Dependencies = new DependencyConfigurationCollection { new DependencyConfiguration("IndexUsages"), new DependencyConfiguration("PostSharp.Aspects.BuiltInAspectWeaverPlugIn"), }},
					new TaskTypeConfiguration("PostSharp.Aspects.BuiltInAspectWeaverPlugIn", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.AspectWeaver.BuiltInAspectWeaverPlugIn();}),
					new TaskTypeConfiguration("PostSharp.Aspects.FallbackAspectWeaverPlugIn1", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.AspectWeaver.FallbackAspectWeaverPlugIn1();}),
					new TaskTypeConfiguration("PostSharp.Aspects.FallbackAspectWeaverPlugIn2", delegate(PostSharp.Sdk.Extensibility.Configuration.IExpressionEvaluator project) {return new PostSharp.Sdk.AspectWeaver.FallbackAspectWeaverPlugIn2();}),
			   },
				Platforms = new PlatformConfigurationCollection()
				{
					new PlatformConfiguration()
					{
						// Each of the two platforms maps a short name to an assembly-qualified
						// type name held as a plain string. A misspelled type or assembly name
						// therefore compiles without error and only shows up when something
						// resolves that string. Both type names carry the same public key token.
						// Of the two, only mono-2.0 carries a parameter, IlasmPath, set to ilasm2.
						Name = "net-2.0",
						TypeName = "PostSharp.Hosting.DotNet.DotNet20TargetPlatformAdapter, PostSharp.Sdk, PublicKeyToken=b13fd38b8f9c99d7"
					},
					new PlatformConfiguration()
					{
						Name = "mono-2.0",
						TypeName = "PostSharp.Hosting.Mono.Mono20TargetPlatformAdapter, PostSharp.Hosting.Mono, PublicKeyToken=b13fd38b8f9c99d7",
						Parameters = new NameValuePairCollection {
							new NameValuePair{Name = "IlasmPath", Value = "ilasm2"}
						}
					}
			   },
				AssemblyBindingPolicySets = new AssemblyBindingPolicySetConfiguration[]
				{
					new AssemblyBindingPolicySetConfiguration()
					{
						Name = "NetFramework",
						Policies = new DependentAssembliesConfiguration()
						{
							DependentAssemblies = new DependentAssemblyConfigurationCollection()
							{
								new DependentAssemblyConfiguration("PostSharp", "b13fd38b8f9c99d7", null, "2.0.0.0", null, null, "2.1.0.0")
							}
						},
					},
					new AssemblyBindingPolicySetConfiguration()
					{
						Name = "CompactFramework20",
						ReflectionPolicies = new DependentAssembliesConfiguration()
						{
							DependentAssemblies = GetCompactFramework20Policies()
						}
					},
					new AssemblyBindingPolicySetConfiguration()
					{
						Name = "CompactFramework35",

						Policies = new DependentAssembliesConfiguration()
						{
							DependentAssemblies = new DependentAssemblyConfigurationCollection()
							{
								new DependentAssemblyConfiguration("*", "969db8053d3322ac", null, "2.0", null, null, "3.5")
							}
						},						

						ReflectionPolicies = new DependentAssembliesConfiguration()
						{
							DependentAssemblies = GetCompactFramework35Policies()
						}
					},
					new AssemblyBindingPolicySetConfiguration()
					{
						Name = "Silverlight20",
						ReflectionPolicies = new DependentAssembliesConfiguration()
						{
							DependentAssemblies = GetSilverlight20Policies()
						}						
					},
				}
			};
		}

		/// <summary>
		/// Returns a new list on each call. Every entry passes "neutral" third and null fourth. The
		/// first entry sets only the fifth argument, to "PostSharp.CF", and leaves the sixth and
		/// seventh null. Every later entry shares one sixth value and has a null seventh.
		/// System.Windows.Forms.DataGrid is the only later entry that also sets the fifth argument,
		/// to System.Windows.Forms.
		/// </summary>
		private static DependentAssemblyConfigurationCollection GetCompactFramework20Policies()
		{
			// Apart from the first entry, the second argument takes one of two token values.
			// System.Drawing, System.Messaging and System.Web.Services share one. mscorlib,
			// System.Data, System, both Windows Forms entries and System.Xml share the other.
			return new DependentAssemblyConfigurationCollection()
			{
				new DependentAssemblyConfiguration("PostSharp", "b13fd38b8f9c99d7", "neutral", null, "PostSharp.CF", null, null),
				new DependentAssemblyConfiguration("mscorlib", "b77a5c561934e089", "neutral", null, null, "969db8053d3322ac", null),
				new DependentAssemblyConfiguration("System.Data", "b77a5c561934e089", "neutral", null, null, "969db8053d3322ac", null),
				new DependentAssemblyConfiguration("System", "b77a5c561934e089", "neutral", null, null, "969db8053d3322ac", null),
				new DependentAssemblyConfiguration("System.Drawing", "b03f5f7f11d50a3a", "neutral", null, null, "969db8053d3322ac", null),
				new DependentAssemblyConfiguration("System.Messaging", "b03f5f7f11d50a3a", "neutral", null, null, "969db8053d3322ac", null),
				new DependentAssemblyConfiguration("System.Web.Services", "b03f5f7f11d50a3a", "neutral", null, null, "969db8053d3322ac", null),
				new DependentAssemblyConfiguration("System.Windows.Forms", "b77a5c561934e089", "neutral", null, null, "969db8053d3322ac", null),
				new DependentAssemblyConfiguration("System.Windows.Forms.DataGrid", "b77a5c561934e089", "neutral", null, "System.Windows.Forms", "969db8053d3322ac", null),
				new DependentAssemblyConfiguration("System.Xml", "b77a5c561934e089", "neutral", null, null, "969db8053d3322ac", null),
			};
		}

		/// <summary>
		/// Follows the Compact Framework 2.0 list entry for entry but puts "3.5" in the seventh
		/// argument wherever that list has null for a framework assembly. It has no
		/// System.Windows.Forms.DataGrid entry, giving nine entries against ten. The first entry is
		/// identical in both lists.
		/// </summary>
		private static DependentAssemblyConfigurationCollection GetCompactFramework35Policies()
		{
			// As in the other helpers, a fresh collection is built per call, so edits to one
			// returned list never reach the CompactFramework35 set of another configuration
			// object.
			return new DependentAssemblyConfigurationCollection()
			{
				new DependentAssemblyConfiguration("PostSharp", "b13fd38b8f9c99d7", "neutral", null, "PostSharp.CF", null, null),
				new DependentAssemblyConfiguration("mscorlib", "b77a5c561934e089", "neutral", null, null, "969db8053d3322ac", "3.5"),
				new DependentAssemblyConfiguration("System.Data", "b77a5c561934e089", "neutral", null, null, "969db8053d3322ac", "3.5"),
				new DependentAssemblyConfiguration("System", "b77a5c561934e089", "neutral", null, null, "969db8053d3322ac", "3.5"),
				new DependentAssemblyConfiguration("System.Drawing", "b03f5f7f11d50a3a", "neutral", null, null, "969db8053d3322ac", "3.5"),
				new DependentAssemblyConfiguration("System.Messaging", "b03f5f7f11d50a3a", "neutral", null, null, "969db8053d3322ac", "3.5"),
				new DependentAssemblyConfiguration("System.Web.Services", "b03f5f7f11d50a3a", "neutral", null, null, "969db8053d3322ac", "3.5"),
				new DependentAssemblyConfiguration("System.Windows.Forms", "b77a5c561934e089", "neutral", null, null, "969db8053d3322ac", "3.5"),
				new DependentAssemblyConfiguration("System.Xml", "b77a5c561934e089", "neutral", null, null, "969db8053d3322ac", "3.5"),
			};
		}

		private static DependentAssemblyConfigurationCollection GetSilverlight20Policies()
		{
			// System.Windows and System.Windows.Browser are the only framework entries that set
			// the fifth argument, both to PresentationFramework. The first entry sets it to
			// "PostSharp.SL" and leaves the fourth, sixth and seventh null, as the first entry
			// does in the other helpers.
			return new DependentAssemblyConfigurationCollection()
			{
				new DependentAssemblyConfiguration("PostSharp", "b13fd38b8f9c99d7", "neutral", null, "PostSharp.SL", null, null),
				new DependentAssemblyConfiguration("mscorlib", "b77a5c561934e089", "neutral", "2.0.0.0", null, "7cec85d7bea7798e", "2.0.5.0"),
				new DependentAssemblyConfiguration("System", "b77a5c561934e089", "neutral", "2.0.0.0", null, "7cec85d7bea7798e", "2.0.5.0"),
				new DependentAssemblyConfiguration("System.Core", "b77a5c561934e089", "neutral", "2.0.0.0", null, "7cec85d7bea7798e", "2.0.5.0"),
				new DependentAssemblyConfiguration("System.Net", "b77a5c561934e089", "neutral", "2.0.0.0", null, "7cec85d7bea7798e", "2.0.5.0"),
				new DependentAssemblyConfiguration("System.Core", "b77a5c561934e089", "neutral", "2.0.0.0", null, "7cec85d7bea7798e", "2.0.5.0"),
				new DependentAssemblyConfiguration("System.Windows", "31bf3856ad364e35", "neutral", "3.0.0.0", "PresentationFramework", "7cec85d7bea7798e", "2.0.5.0"),
				new DependentAssemblyConfiguration("System.Windows.Browser", "31bf3856ad364e35", "neutral", "3.0.0.0", "PresentationFramework", "7cec85d7bea7798e", "2.0.5.0"),
				new DependentAssemblyConfiguration("System.Xml", "b77a5c561934e089", "neutral", "2.0.0.0", null, "7cec85d7bea7798e", "2.0.5.0"),
				new DependentAssemblyConfiguration("System.ServiceModel", "b77a5c561934e089", "neutral", "3.0.0.0", null, "7cec85d7bea7798e", "2.0.5.0"),
				new DependentAssemblyConfiguration("System.ServiceModel.Web", "31bf3856ad364e35", "neutral", "3.0.5.0", null, "7cec85d7bea7798e", "2.0.5.0"),
				new DependentAssemblyConfiguration("System.Runtime.Serialization", "b77a5c561934e089", "neutral", "3.0.0.0", null, "7cec85d7bea7798e", "2.0.5.0")
			};
		}
	}
}
