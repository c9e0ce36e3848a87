/*
 * Wraps one code element as a row in a dialog and records which relationship kind, child,
 * reference or parent, it should get. The constructor reads the element's attribute names, and a
 * recognised one presets the kind and disables the row. IsChild, IsReference and IsParent all read
 * and write the single RelationshipKind, so only one kind can be set at a time.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Utils;
using System.Threading;

namespace PostSharp.VisualStudio.View.Dialogs.Model
{
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    public class AggregatableFieldViewModel
    {
        /// <summary>
        /// Shared by all instances and only changed through Interlocked, so ids stay unique across
        /// threads; the first instance gets 1.
        /// </summary>
        private static int nextId;

        protected AggregatableFieldViewModel( ICodeElement codeElement )
        {
            this.CodeElement = codeElement;
            this.IsEnabled = true;
            // Names are compared case-insensitively after trimming; if several match, the last one
            // decides the kind.
            foreach (string current in codeElement.GetCustomAttributeTypeNames())
            {
                switch (NameUtils.GetTrimmedAttributeName( current ).ToLowerInvariant())
                {
                    case "child":
                        this.RelationshipKind = FieldRelationshipKind.Child;
                        this.IsEnabled = false;
                        break;
                    case "reference":
                        this.RelationshipKind = FieldRelationshipKind.Reference;
                        this.IsEnabled = false;
                        break;
                    case "parent":
                        this.RelationshipKind = FieldRelationshipKind.Parent;
                        this.IsEnabled = false;
                        break;
                }
            }
            this.Id = Interlocked.Increment( ref nextId );
        }

        public int Id { get; private set; }

        public bool IsEnabled { get; private set; }

        [Reference]
        public ICodeElement CodeElement { get; private set; }

        /// <summary>
        /// Derived from CodeElement, so it is excluded from automatic change notification.
        /// </summary>
        [IgnoreAutoChangeNotification]
        public string MemberName
        {
            get
            {
                return CodeElement.Name;
            }
        }

        public FieldRelationshipKind RelationshipKind { get; set; }

        public bool IsChild
        {
            get
            {
                return RelationshipKind == FieldRelationshipKind.Child;
            }
            // Setting true replaces any other kind; setting false clears only a Child kind, so
            // with Reference set, IsChild = false leaves Reference.
            set
            {
                if (value)
                {
                    RelationshipKind = FieldRelationshipKind.Child;
                }
                else if (RelationshipKind == FieldRelationshipKind.Child)
                {
                    RelationshipKind = FieldRelationshipKind.None;
                }
            }
        }

        public bool IsReference
        {
            get
            {
                return RelationshipKind == FieldRelationshipKind.Reference;
            }
            // Same rule as IsChild: false resets to None only when the kind is Reference.
            set
            {
                if (value)
                {
                    RelationshipKind = FieldRelationshipKind.Reference;
                }
                else if (RelationshipKind == FieldRelationshipKind.Reference)
                {
                    RelationshipKind = FieldRelationshipKind.None;
                }
            }
        }

        public bool IsParent
        {
            get
            {
                return RelationshipKind == FieldRelationshipKind.Parent;
            }
            // Same rule: false resets to None only when the kind is Parent.
            set
            {
                if (value)
                {
                    RelationshipKind = FieldRelationshipKind.Parent;
                }
                else if (RelationshipKind == FieldRelationshipKind.Parent)
                {
                    RelationshipKind = FieldRelationshipKind.None;
                }
            }
        }
    }
}
