/*
 * Set of property paths that answers whether any stored path is a prefix of a given path,
 * delegating to a root record held in a field and mutated in place.
 */
namespace PostSharp.Patterns.Model
{
    internal sealed class PropertyPathPrefixTree
    {
        private PropertyPathPrefixTreeNodeRecord forest;

        public bool IsEmpty => this.forest.IsEmpty;

        public bool Add( PropertyPath path )
        {
            return this.forest.Add( path, 0 );
        }

        public bool ContainsPrefixOf( PropertyPath path )
        {
            return this.forest.ContainsPrefixOf( path, 0 );
        }
    }
}
