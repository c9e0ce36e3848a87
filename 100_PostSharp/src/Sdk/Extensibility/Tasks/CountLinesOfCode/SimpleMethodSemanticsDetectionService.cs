/*
 * Sorts methods into three billing categories for the line count: standard methods,
 * compiler-emitted bodies that carry user code (local functions, anonymous functions and MoveNext
 * inside compiler-generated types), and other compiler-generated methods. The checks run in a
 * fixed order, so local and anonymous functions are recognized by name before their declaring type
 * is examined.
 */
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.Visitors;
using PostSharp.Sdk.Extensibility.Compilers;
using System;

namespace PostSharp.Sdk.Extensibility.Tasks.CountLinesOfCode
{
    internal static class SimpleMethodSemanticsDetectionService
    {
        public static SimpleMethodSemantics GetMethodSemantics( MethodDefDeclaration methodDefDeclaration )
        {
            if ( IsLocalFunction( methodDefDeclaration ) )
            {
                return SimpleMethodSemantics.LocalAnonymousOrStateMachine;
            }
            if ( IsAnonymousFunction( methodDefDeclaration ) )
            {
                return SimpleMethodSemantics.LocalAnonymousOrStateMachine;
            }
            else if ( SimpleCompilerGeneratedDetectionService.IsCompilerGenerated( methodDefDeclaration.DeclaringType ) )
            {
                if ( methodDefDeclaration.Name == "MoveNext" )
                {
                    return SimpleMethodSemantics.LocalAnonymousOrStateMachine;
                }
                return SimpleMethodSemantics.CompilerGenerated;

            }
            else if ( SimpleCompilerGeneratedDetectionService.HasCompilerGeneratedAttribute( methodDefDeclaration ) )
            {
                return SimpleMethodSemantics.CompilerGenerated;
            }
            else
            {
                return SimpleMethodSemantics.Standard;
            }

        }

        /// <summary>
        /// Recognizes names that CSharpCompilerAdapter reports as anonymous methods, or names
        /// starting with "_Lambda" using a case-sensitive ordinal comparison.
        /// </summary>
        static bool IsAnonymousFunction( MethodDefDeclaration methodDefDeclaration )
        {
            return CSharpCompilerAdapter.IsAnonymousMethod( methodDefDeclaration.Name )
                || methodDefDeclaration.Name.StartsWith("_Lambda", StringComparison.Ordinal);
        }

        private static bool IsLocalFunction(MethodDefDeclaration methodDefDeclaration)
        {
            return CSharpCompilerAdapter.IsLocalFunction( methodDefDeclaration.Name );
        }
    }
}
