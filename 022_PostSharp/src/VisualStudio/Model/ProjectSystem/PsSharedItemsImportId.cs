/*
 * Wraps a shared project's import path as a lower-cased string, so paths that differ only in
 * letter case compare and hash as the same identifier.
 */
using PostSharp.Patterns.Model;
using System;

namespace PostSharp.VisualStudio.Model.ProjectSystem
{
    /// <summary>
    /// Identifies a shared project.
    /// </summary>
    public struct PsSharedItemsImportId : IEquatable<PsSharedItemsImportId>
    {
        private readonly string id;

        public PsSharedItemsImportId( string sharedItemsImportPath)
        {
            // ToLowerInvariant throws on a null path, so only the default struct value has a null
            // id, and IsNull is true only for that value.
            this.id = sharedItemsImportPath.ToLowerInvariant();
        }

        [SafeForDependencyAnalysis]
        public bool IsNull => this.id == null;

        public override string ToString()
        {
            return this.id ?? "null";
        }

        public bool Equals(PsSharedItemsImportId other)
        {
            return string.Equals(this.id, other.id);
        }

        public override bool Equals(object obj)
        {
            // Equals(null) is true only for the default value, matching IsNull.
            if (obj == null)
                return this.IsNull;

            return obj is PsSharedItemsImportId && this.Equals((PsSharedItemsImportId)obj);
        }

        public override int GetHashCode()
        {
            // The default value hashes to 0; any other value uses the hash of the lower-cased
            // path.
            return id == null ? 0 : id.GetHashCode();
        }

        public static bool operator ==(PsSharedItemsImportId left, PsSharedItemsImportId right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(PsSharedItemsImportId left, PsSharedItemsImportId right)
        {
            return !left.Equals(right);
        }
    }
}
