using PostSharp.Settings;
using PostSharp.VisualStudio.Utils;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using System;

namespace PostSharp.VisualStudio
{
    [Serializable]
    [LinesOfCodeAvoided(1)]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, "Validation")]
    public class RetryOnTransientExceptionAttribute : MethodInterceptionAspect
    {
        private const int maxRetries = 3;

        public object ReturnValue { get; set; }

        public override void OnInvoke( MethodInterceptionArgs args )
        {
            int retryCount = 0;

            while ( true )
            {
                try
                {
                    base.OnInvoke( args );
                }
                catch ( Exception e )
                {
                    if ( !IsTransientException( e ) )
                    {
                        throw;
                    }

                    retryCount += 1;
                    TraceUtility.TraceWarning( "Exception during attempt {0} of calling method {1}.{2}: {3}", retryCount, args.Method.DeclaringType,
                                               args.Method.Name, e );

                    if ( retryCount > maxRetries )
                    {
                        args.ReturnValue = ReturnValue;
                        break;
                    }
                    else
                    {
                        continue;
                    }
                }

                break;
            }
        }

        private static bool IsTransientException( Exception exception )
        {
            return IsSnapshotOutOfDateException( exception ) || exception is TransientCodeModelException;
        }

        private static bool IsSnapshotOutOfDateException( Exception exception )
        {
            // Unfortunately, VS reports several different InvalidOperationExceptions thrown in
            // code model code using the same exception message, but with stack traces that
            // are reported at the top of PostSharp's exception database for each one of them
            return exception is InvalidOperationException &&
                // The below string is from the InvalidOperationException thrown by VSL when obtaining a navigation point
                   ( exception.Message.Equals( "The snapshot is out of date and can not be used anymore because the type tree has been updated. A new snapshot needs to be acquired.", StringComparison.OrdinalIgnoreCase ) ||
                // The following indirectly throws the above exception when obtaining FileCodeModel instance
                     exception.StackTrace.Contains( "Microsoft.VisualStudio.CSharp.Services.Language.Interop.IProject.CreateFileCodeModelThroughProjectRoot" ) ||
                // The following indirectly throws the above exception when trying to obtain a navigation point for a FunctionSymbol
                     exception.StackTrace.Contains( "Microsoft.RestrictedUsage.CSharp.Semantics.TypeReferencesInterop.TypeReference_GetDefinitionData" ) ||
                // The following indirectly throws the above exception when trying to obtain the TypeSymbol's navigation point
                     exception.StackTrace.Contains( "Microsoft.RestrictedUsage.CSharp.Semantics.DefinitionsInterop.TypeDefinition_GetSourceLocations" ) );
        }
    }
}
