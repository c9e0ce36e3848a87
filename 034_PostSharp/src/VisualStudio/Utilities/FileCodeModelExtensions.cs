/*
 * Extension helpers over the Visual Studio file code model: a point-to-element lookup that traces
 * and returns null instead of throwing, and an import check that decides whether a using directive
 * is added.
 */
using System;
using System.Collections;
using EnvDTE;
using EnvDTE80;
using JetBrains.Annotations;

namespace PostSharp.VisualStudio.Utilities
{
    public static class FileCodeModelExtensions
    {
        public static CodeElement CodeElementFromPointSafe([NotNull] this FileCodeModel fileCodeModel,
                                                           [NotNull] TextPoint point, vsCMElement scope)
        {
            CodeElement codeElement;
            try
            {
                codeElement = fileCodeModel.CodeElementFromPoint(point, scope);
            }
            catch
            {
                Settings.TraceUtility.TraceError("CodeElementFromPoint failed for following parameters: {0}, {1}",
                    point, scope);
                codeElement = null;
            }

            return codeElement;
        }

        public static bool IsNamespaceImported([NotNull] this FileCodeModel2 fileCodeModel, string namespaceName)
        {
            IEnumerator enumerator = fileCodeModel.CodeElements.GetEnumerator();
            // Only the file model's own CodeElements are scanned, not their children, and names
            // must match exactly.
            while (enumerator.MoveNext())
                if (enumerator.Current is CodeImport codeImport && codeImport.Namespace == namespaceName)
                    return true;

            return false;
        }

        public static bool AddImportIfNeeded([NotNull] this FileCodeModel2 fileCodeModel, string namespaceName)
        {
            if (fileCodeModel.IsNamespaceImported(namespaceName))
                return false;

            // The empty string adds no alias; returning true tells the caller the file changed.
            fileCodeModel.AddImport(namespaceName, Type.Missing, String.Empty);
            return true;
        }
    }
}
