/*
 * Builds the default project configuration: five default property values, a search path that reads
 * {$SearchPath}, and four task factories registered by name. The Compile and WriteWeavingSymbols
 * factories read their settings from the project evaluator at the moment a task is created, rather
 * than when this configuration is built.
 */
namespace PostSharp.Sdk.Extensibility.Configuration
{
	internal static class DefaultProjectData
	{
		public static ProjectConfiguration GetDefaultProjectConfiguration()
		{
			ProjectConfiguration projectConfiguration = new ProjectConfiguration
			{
				Properties = new PropertyConfigurationCollection
				{
					new PropertyConfiguration("CleanIntermediate", "false"),
					new PropertyConfiguration("SignAssembly", "false"),
					new PropertyConfiguration("WriteWeavingSymbols", "false"),
					new PropertyConfiguration("DelaySign", "false"),
					new PropertyConfiguration("OptimizationMode", "Default")
				},
				SearchPath = new SearchPathConfigurationCollection
				{
					new SearchPathConfiguration("{$SearchPath}")
				}
			};

			// AutoDetect and Watermark need no settings, so their factories ignore the evaluator
			// and return a new task each time.
			projectConfiguration.TaskFactories.Add("AutoDetect",
				project => new PostSharp.Sdk.Extensibility.Tasks.AutoDetectTask());

			projectConfiguration.TaskFactories.Add("Watermark",
				project => new PostSharp.Sdk.Extensibility.Tasks.WatermarkTask());

			// Reads each setting in turn and returns null as soon as an Evaluate call returns null
			// or a TryEvaluate call fails, so a task is never built half configured. With only the
			// defaults above, CleanIntermediate, SignAssembly and DelaySign come from the text
			// false, and OptimizationMode is parsed into CompileOptimizationMode from the text
			// Default.
			projectConfiguration.TaskFactories.Add("Compile",
				delegate(IExpressionEvaluator project)
				{
					string targetFile = project.Evaluate("{$Output}", true);
					if (targetFile == null) return null;

					string intermediateDirectory = project.Evaluate("{$IntermediateDirectory}");
					if (intermediateDirectory == null) return null;

					string privateKeyLocation = project.Evaluate("{$PrivateKeyLocation}");
					if (privateKeyLocation == null) return null;

					string privateKeyContainer = project.Evaluate("{$PrivateKeyContainer}");
					if (privateKeyContainer == null) return null;

					bool cleanIntermediate;
					if (!project.TryEvaluateBoolean("{$CleanIntermediate}", out cleanIntermediate))
						return null;

					bool signAssembly;
					if (!project.TryEvaluateBoolean("{$SignAssembly}", out signAssembly))
						return null;

					bool delaySign;
					if (!project.TryEvaluateBoolean("{$DelaySign}", out delaySign))
						return null;

					Sdk.Extensibility.Tasks.CompileOptimizationMode optimizationMode;
					if (!project.TryEvaluateEnum("{$OptimizationMode}", out optimizationMode))
						return null;

					return new PostSharp.Sdk.Extensibility.Tasks.CompileTask
					{
						TargetFile = targetFile,
						IntermediateDirectory = intermediateDirectory,
						CleanIntermediate = cleanIntermediate,
						SignAssembly = signAssembly,
						DelaySign = delaySign,
						PrivateKeyContainer = privateKeyContainer,
						PrivateKeyLocation = privateKeyLocation,
						OptimizationMode = optimizationMode
					};
				});

			// Builds the task whenever {$SymbolFile} resolves. Instead of skipping the task, it
			// turns the WriteWeavingSymbols property into the Disabled flag, so with the default
			// false, Disabled is true.
			projectConfiguration.TaskFactories.Add("WriteWeavingSymbols",
				(CreateTaskDelegate)delegate(IExpressionEvaluator project)
				{
					string symbolFile = project.Evaluate("{$SymbolFile}", true);
					if (symbolFile == null) return null;

					bool writeWeavingSymbols;
					if (!project.TryEvaluateBoolean("{$WriteWeavingSymbols}", out writeWeavingSymbols))
						return null;

					return new PostSharp.Sdk.WeavingSymbols.WriteWeavingSymbolsTask
					{
						TargetFile = symbolFile,
						Disabled = !writeWeavingSymbols
					};
				});

	      return projectConfiguration;
		}
	}
}
