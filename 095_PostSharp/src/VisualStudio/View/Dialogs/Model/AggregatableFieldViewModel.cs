/*
 * A view model that exposes a code element's relationship kind (child, reference, parent or none)
 * through three boolean properties, of which at most one is true at a time. The constructor
 * presets the kind from the element's custom attribute names; if one matches, editing is disabled.
 * Each instance also takes an increasing id from a counter shared by all instances.
 */
#pragma warning disable
using System;
using System.Threading;

using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Aspects;
using PostSharp.Reflection;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.View.Dialogs.Model
{
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    public class AggregatableFieldViewModel
    {
        /// <summary>
        /// Shared by all instances and only incremented, so the first instance built gets Id 1.
        /// </summary>
        private static int nextId = 0;


        [Reference]
        public ICodeElement CodeElement { get; private set; }



        /// <summary>
        /// Read straight from CodeElement and left out of automatic change notification.
        /// </summary>
        [IgnoreAutoChangeNotification]
        public string MemberName { get { return this.CodeElement.Name; } }
        



        /// <summary>
        /// The one value behind IsChild, IsReference and IsParent; setting any flag true replaces
        /// whatever kind was set before.
        /// </summary>
        public FieldRelationshipKind RelationshipKind { get; set; }

        public bool IsChild
        {
            get
            {
                return this.RelationshipKind == FieldRelationshipKind.Child;
            }
            set
            {
                if (value)
                {
                    this.RelationshipKind = FieldRelationshipKind.Child;
                }
                else
                {
                    // Clearing resets the kind only when it is still Child, so after IsReference
                    // was set, setting IsChild false leaves Reference in place.
                    if (this.RelationshipKind == FieldRelationshipKind.Child)
                    {
                        this.RelationshipKind = FieldRelationshipKind.None;
                    }
                }
            }
        }

        public bool IsReference
        {
            get
            {
                return this.RelationshipKind == FieldRelationshipKind.Reference;
            }
            set
            {
                if (value)
                {
                    this.RelationshipKind = FieldRelationshipKind.Reference;
                }
                else
                {
                    if (this.RelationshipKind == FieldRelationshipKind.Reference)
                    {
                        this.RelationshipKind = FieldRelationshipKind.None;
                    }
                }
            }
        }

        public bool IsParent
        {
            get
            {
                return this.RelationshipKind == FieldRelationshipKind.Parent;
            }
            set
            {
                if (value)
                {
                    this.RelationshipKind = FieldRelationshipKind.Parent;
                }
                else
                {
                    if (this.RelationshipKind == FieldRelationshipKind.Parent)
                    {
                        this.RelationshipKind = FieldRelationshipKind.None;
                    }
                }
            }
        }

        

        



        /// <summary>
        /// Stays 0 until the end of the constructor.
        /// </summary>
        public int Id { get; private set; } = 0;

        /// <summary>
        /// False once an attribute on the element has fixed the kind.
        /// </summary>
        public bool IsEnabled { get; private set; }


        protected AggregatableFieldViewModel(ICodeElement codeElement)
        {
            this.CodeElement = codeElement;
            this.IsEnabled = true;
            var attributesList = codeElement.GetCustomAttributeTypeNames();
            // If several matching attributes are present, the last one in the list decides the
            // kind.
            foreach (var attribute in attributesList)
            {
                // Compared in lowercase, so any casing of the trimmed name matches; names other
                // than these three are skipped.
                switch (NameUtils.GetTrimmedAttributeName(attribute).ToLowerInvariant())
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
            // The atomic increment keeps ids distinct when instances are built on several threads
            // at once.
            this.Id = Interlocked.Increment(ref nextId);

        }

    }
}
