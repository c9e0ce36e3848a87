/*
 * Two immutable records: a package known by id and display name, and a pairing of such a package
 * with a Visual Studio instance string. Both are aggregatable, and the pairing holds the package
 * as a reference rather than as a child.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Vsx
{
    [Immutable]
    [Aggregatable]
    internal sealed class PrerequisitePackage
    {
        public PrerequisitePackage(string id, string displayName)
        {
            Id = id;
            DisplayName = displayName;
        }

        public string Id { get; }
        public string DisplayName { get; }
    }

    [Immutable]
    [Aggregatable]
    internal sealed class MissingPrerequisite
    {
        public MissingPrerequisite(PrerequisitePackage package, string visualStudioInstance)
        {
            Package = package;
            VisualStudioInstance = visualStudioInstance;
        }

        /// <summary>
        /// Marked as a reference, so the package is shared with other objects rather than owned by
        /// this record.
        /// </summary>
        [Reference]
        public PrerequisitePackage Package { get; }
        public string VisualStudioInstance { get; }
    }
}
