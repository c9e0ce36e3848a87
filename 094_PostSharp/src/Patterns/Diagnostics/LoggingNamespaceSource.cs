/*
 * Builds a tree of logging sources per role. A root has only a backend and role. Each child,
 * created through the parent's GetOrCreateChildren dictionary, inherits the backend and role,
 * builds its dotted FullName and copies the parent's Level at creation. SetLevel pushes a level
 * down to every existing descendant, while later children pick it up from their parent. Refresh
 * walks the same tree; LoggingBackend.IsEnabled calls it on each root.
 */
using System.Collections.Concurrent;

namespace PostSharp.Patterns.Diagnostics
{
    public class LoggingNamespaceSource
    {
        private volatile ConcurrentDictionary<string, LoggingNamespaceSource>? children;

        internal LoggingNamespaceSource(LoggingBackend backend, string role)
        {
            this.Backend     = backend;
            this.Role        = role;
            this.Level       = LogLevel.Trace;
        }

        internal LoggingNamespaceSource(LoggingNamespaceSource parent, string name, string? fullName = null )
        {
            this.Parent = parent;
            this.Backend = parent.Backend;
            this.Role = parent.Role;
            // An explicit fullName wins. Otherwise, for example, a parent with FullName
            // "System.Collections" and name "Generic" gives "System.Collections.Generic", and an
            // empty parent FullName gives just the name.
            this.FullName = fullName ?? (string.IsNullOrEmpty(parent.FullName) ? name : (parent.FullName + "." + name));
            this.Name = name;

            // Remove the trailing number for display names
            var underscore = name.LastIndexOf('`');
            // A backtick at index 0 is not treated as a suffix. For "List`1" under a parent whose
            // DisplayFullName is "System.Collections.Generic", DisplayName becomes "List" and
            // DisplayFullName becomes "System.Collections.Generic.List".
            if (underscore > 0)
            {
                this.DisplayName = name.Substring(0, underscore);
                this.DisplayFullName = parent.DisplayFullName + "." + this.DisplayName;
            }
            else
            {
                this.DisplayName = this.Name;
                this.DisplayFullName = this.FullName;
            }

            if (this.Parent != null)
            {
                this.Level = this.Parent.Level;
            }
            else
            {
                this.Level = LogLevel.Debug;
            }
        }

        public LoggingBackend Backend { get; }

        public LoggingNamespaceSource? Parent { get; }

        public string Role { get; private set; }

        public string? Name { get; private set; }

        public string? DisplayName { get; }

        public string? FullName { get; private set; }

        public string? DisplayFullName { get; }

        internal ConcurrentDictionary<string, LoggingNamespaceSource> GetOrCreateChildren()
        {
            // Double-checked creation: the field is volatile, and the lock plus ??= ensure that
            // only one dictionary is ever published. A second dictionary would lose the children
            // added to the first.
            if (this.children == null)
            {
                lock ( this )
                {
                    this.children ??= new ConcurrentDictionary<string, LoggingNamespaceSource>();
                }
            }

            return this.children;
        }

        public LogLevel Level { get; private set; }

        public void SetLevel( LogLevel level )
        {
            this.SetLogLevelImpl(level);
        }

        /// <summary>
        /// Recurses only through children that exist now; a child created later copies the parent's
        /// level in its constructor.
        /// </summary>
        private void SetLogLevelImpl(LogLevel level)
        {
            this.Level = level;
            if (this.children != null)
            {
                foreach (var child in this.children.Values)
                {
                    child.SetLogLevelImpl(level);
                }
            }
        }

        /// <summary>
        /// Refreshes the source and its children recursively.
        /// </summary>
        public virtual void Refresh()
        {
            // The base implementation has no state of its own to refresh and only forwards the
            // call down the tree.
            if (this.children != null)
            {
                foreach (var child in this.children.Values)
                {
                    child.Refresh();
                }
            }
        }
    }
}
