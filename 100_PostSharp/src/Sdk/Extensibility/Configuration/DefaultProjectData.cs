/*
 * Builds a default compiler project configuration once and caches it in a static field. It sets
 * fixed property defaults, a search path left as expressions, and task factories keyed by task
 * name. Each factory reads project properties through an IExpressionEvaluator. A factory returns
 * null as soon as a property it needs cannot be evaluated; otherwise it returns a configured task.
 */
using System;
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;

namespace PostSharp.Sdk.Extensibility.Configuration
{
    internal static class DefaultProjectData
    {
        /// <summary>
        /// Null until the first call to GetDefaultProjectConfiguration, then holds the
        /// configuration that every later call returns.
        /// </summary>
        private static ProjectConfiguration instance;

        public static ProjectConfiguration GetDefaultProjectConfiguration()
        {
            // The first call builds and stores the configuration; later calls hand back the same
            // object, so any change a caller makes to it is seen by all callers.
            return instance ?? ( instance = GetDefaultProjectConfigurationImpl() );
        }

        private static ProjectConfiguration GetDefaultProjectConfigurationImpl()
        {
            // Property values are stored as strings: the flags as "false", and the optimization
            // mode as its enum name, which CreateCompileTask parses back with TryEvaluateEnum.
            ProjectConfiguration instance =
                new ProjectConfiguration
                    {
                        OverridesDefaultProject = true,
                        Properties =
                            new PropertyConfigurationCollection
                                {
                                    new PropertyConfiguration( "CleanIntermediate", "false" ),
                                    new PropertyConfiguration( "SignAssembly", "false" ),
                                    new PropertyConfiguration( "WriteWeavingSymbols", "false" ),
                                    new PropertyConfiguration( "DelaySign", "false" ),
                                    new PropertyConfiguration( "OptimizationMode", CompileOptimizationMode.Default.ToString() )
                                },
                        SearchPath =
                            new SearchPathConfigurationCollection
                                {
                                    new SearchPathConfiguration( "{$SearchPath}" )
                                        {
                                            // The search path and reference directory stay as
                                            // expressions here and are evaluated later.
                                            ReferenceDirectory = "{$ReferenceDirectory}"
                                        }
                                },
                        SkipCustomAttributeScan = true,
                    };

            instance.TaskFactories.Add( "AutoDetect", CreateAutoDetectTask );
            // After AutoDetect (tasks of a phase run in the order they are added): the weaver it brings in is there to be asked.
            // No factory: the task type's own creates the task.
            instance.TaskFactories.Add( "ValidateAnnotations", null );
            // Besides the properties defaulted above, this factory needs Output,
            // IntermediateDirectory, the private key settings, Deterministic and DebugType from
            // the project.
            instance.TaskFactories.Add( "Compile", CreateCompileTask );
            instance.TaskFactories.Add( "WriteWeavingSymbols", CreateWriteWeavingSymbolsTask );

            // Initialization receives the path of PostSharp.Compiler.Engine.dll inside the
            // application's base directory.
            instance.Initialize(System.IO.Path.Combine(PostSharp.Sdk.ApplicationInfo.BaseDirectory, "PostSharp.Compiler.Engine.dll"));

            return instance;
        }


        /// <summary>
        /// Returns null if WriteWeavingSymbols is not a valid boolean or SymbolFile cannot be
        /// evaluated. When the flag is false, the task is still created but marked disabled.
        /// </summary>
        private static Task CreateWriteWeavingSymbolsTask( IExpressionEvaluator project )
        {
            bool writeWeavingSymbols;
            if ( !project.TryEvaluateBoolean( "{$WriteWeavingSymbols}", out writeWeavingSymbols ) )
                return null;

            string symbolFile = project.Evaluate( "{$SymbolFile}", writeWeavingSymbols, (MessageLocation) null );
            if ( symbolFile == null )
                return null;

            return
                new PostSharp.Sdk.WeavingSymbols.WriteWeavingSymbolsTask()
                    {
                        TargetFile = symbolFile,
                        Disabled = !writeWeavingSymbols
                    };
        }

        /// <summary>
        /// Evaluates the properties one by one and returns null at the first failure, so it never
        /// returns a partly configured task. String properties fail on null, while boolean and enum
        /// properties fail through their Try methods.
        /// </summary>
        private static Task CreateCompileTask( IExpressionEvaluator project )
        {

            string output = project.Evaluate( "{$Output}", true, (MessageLocation) null );
            if ( output == null )
                return null;

            string intermediateDirectory = project.Evaluate( "{$IntermediateDirectory}", (MessageLocation) null );
            if ( intermediateDirectory == null )
                return null;

            string privateKeyLocation = project.Evaluate( "{$PrivateKeyLocation}", (MessageLocation) null );
            if ( privateKeyLocation == null )
                return null;

            string privateKeyContainer = project.Evaluate( "{$PrivateKeyContainer}", (MessageLocation) null );
            if ( privateKeyContainer == null )
                return null;

            bool cleanIntermediate;
            if ( !project.TryEvaluateBoolean( "{$CleanIntermediate}", out cleanIntermediate ) )
                return null;

            bool signAssembly;
            if ( !project.TryEvaluateBoolean( "{$SignAssembly}", out signAssembly ) )
                return null;
            
            bool delaySign;
            if ( !project.TryEvaluateBoolean( "{$DelaySign}", out delaySign ) )
                return null;

            object optimizationMode;
            // The result comes back as an object; the cast in the initializer below falls back to
            // Default when it is null.
            if ( !project.TryEvaluateEnum( "{$OptimizationMode}", typeof(CompileOptimizationMode), out optimizationMode, (MessageLocation) null ) )
                return null;

            bool deterministic;
            if( !project.TryEvaluateBoolean( "{$Deterministic}", out deterministic ) )
                return null;

            // Unlike the properties above, this result has no failure path that makes the factory
            // return null.
            bool disabledExtensions = DebuggerExtensibilityHelper.EvaluateDebuggerExtensibilityDisabled( project );

            string value = project.Evaluate( "{$DebugType}", false, (MessageLocation) null );
            // Only "none" turns off debugging info, matched without regard to case or surrounding
            // spaces, so " None " counts. Any other value, such as "full", turns it on.
            bool emitDebuggingInfo = !String.Equals( value.Trim(), "none", StringComparison.OrdinalIgnoreCase );

            return
                new CompileTask
                {
                    DebuggerExtensionsDisabled = disabledExtensions,
                    TargetFile = output,
                    IntermediateDirectory = intermediateDirectory,
                    CleanIntermediate = cleanIntermediate,
                    SignAssembly = signAssembly,
                    DelaySign = delaySign,
                    PrivateKeyContainer = privateKeyContainer,
                    PrivateKeyLocation = privateKeyLocation,
                    OptimizationMode = (CompileOptimizationMode?)optimizationMode ?? CompileOptimizationMode.Default,
                    EmitDebuggingInfo = emitDebuggingInfo,
                    Deterministic = deterministic
                };


        }


        /// <summary>
        /// Reads no properties, so it never returns null and gives a new task on every call.
        /// </summary>
        private static Task CreateAutoDetectTask( IExpressionEvaluator project )
        {
            return new PostSharp.Sdk.Extensibility.Tasks.AutoDetectTask();
        }
    }
}
