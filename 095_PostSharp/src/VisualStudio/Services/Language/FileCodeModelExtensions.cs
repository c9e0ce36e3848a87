#region

using System;
using System.Collections;
using EnvDTE;
using EnvDTE80;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;

#endregion

namespace PostSharp.VisualStudio.Services.Language
{
    public static class FileCodeModelExtensions
    {
        /// <summary>
        /// Safe (does not throw) wrapper around <see cref="FileCodeModel.CodeElementFromPoint"/>
        /// </summary>
        /// <param name="fileCodeModel">file code model to process</param>
        /// <param name="point">point to query.</param>
        /// <param name="scope">scope of the lookup</param>
        /// <returns>Code element or null</returns>
        public static CodeElement CodeElementFromPointSafe( this FileCodeModel fileCodeModel, TextPoint point, vsCMElement scope )
        {
            try
            {
                return fileCodeModel.CodeElementFromPoint( point, scope );
            }
            catch
            {
                TraceUtility.TraceError( "CodeElementFromPoint failed for following parameters: {0}, {1}", point, scope );

                return null;
            }
        }

        /// <summary>
        /// Determines whether namespace is imported into the file code model using <code>using</code> directives.
        /// </summary>
        /// <param name="fileCodeModel">File code model to be investigated</param>
        /// <param name="namespaceName">Namespace name</param>
        public static bool IsNamespaceImported( this FileCodeModel2 fileCodeModel, string namespaceName )
        {
            IEnumerator codeElements = fileCodeModel.CodeElements.GetEnumerator();

            while ( codeElements.MoveNext() )
            {
                CodeImport codeImport = codeElements.Current as CodeImport;

                if ( codeImport != null && codeImport.Namespace == namespaceName )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds namespace to the file if it's not already there.
        /// </summary>
        /// <param name="fileCodeModel">File code model to add the import to.</param>
        /// <param name="namespaceName">Namespace name</param>
        public static bool AddImportIfNeeded( this FileCodeModel2 fileCodeModel, string namespaceName )
        {
            if ( fileCodeModel.IsNamespaceImported( namespaceName ) )
            {
                return false;
            }
            else
            {
                fileCodeModel.AddImport( namespaceName, Type.Missing, string.Empty );
                return true;
            }
        }
    }

}
