/*
 * Holds the project-kind GUID strings for folders, C# projects (classic, CPS and shared) and
 * Visual Basic projects (classic and CPS), plus a set that picks out the two CPS kinds.
 */
using System.Collections.Immutable;

namespace PostSharp.VisualStudio
{
    public static class ProjectGuids
    {
        public const string FolderProjectKind      = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";
        public const string CSharpProjectKind      = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
        public const string CSharpCpsProjectKind   = "{9A19103F-16F7-4668-BE54-9A1E7A4F7556}";
        public const string CSharpSharedProjectKind = "{D954291E-2A0B-460D-934E-DC6B0785DB48}";
        public const string VbProjectKind          = "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}";
        public const string VbCpsProjectKind       = "{778DAE3C-4631-46EA-AA77-85C1314464D9}";

        /// <summary>
        /// Lookups ignore case, so a kind string written with lowercase hex digits still matches.
        /// Only the C# and VB CPS kinds are members.
        /// </summary>
        public static readonly ImmutableHashSet<string> CpsProjectGuids =
            ImmutableHashSet.Create( System.StringComparer.OrdinalIgnoreCase, CSharpCpsProjectKind,
                VbCpsProjectKind );
    }
}
