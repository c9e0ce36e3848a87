/*
 * Represents one import scope by its metadata token, its own optional list of imports and an
 * optional parent scope; following Parent walks a chain of enclosing scopes.
 */
using PostSharp.Sdk.CodeModel;
using System.Collections.Generic;

namespace PostSharp.Platform.PortablePdb
{
    internal class PortablePdbImportScope
    {
        public PortablePdbImportScope( MetadataToken token, PortablePdbImportScope? parent, List<PortablePdbImport>? imports )
        {
            this.Parent = parent;
            this.Imports = imports;
            this.Token = token;
        }

        public MetadataToken Token { get; }

        public PortablePdbImportScope? Parent { get; }

        public List<PortablePdbImport>? Imports { get; }

        public override string ToString()
        {
            // A missing parent or import list prints as an empty value rather than throwing.
            return $"{{ImportScope Token={this.Token:x}, ParentToken={this.Parent?.Token}, Imports={this.Imports?.Count}}}";
        }
    }
}
