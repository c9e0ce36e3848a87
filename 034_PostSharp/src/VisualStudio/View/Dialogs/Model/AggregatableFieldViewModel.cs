/*
 * Describes one member in a dialog where the user picks how that member relates to its owning
 * object. The constructor builds the relationship choices to offer, which depend on whether the
 * member is enumerable. It then reads the member's attributes to preselect a kind and clear
 * IsEnabled, and gives each instance a sequential Id.
 */
using System;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;
using System.Windows;

namespace PostSharp.VisualStudio.View.Dialogs.Model
{
	[NotifyPropertyChanged]
	[ReaderWriterSynchronized]
	public class AggregatableFieldViewModel
	{
		/// <summary>
		/// Shared by all instances and changed only through Interlocked.Increment in the
		/// constructor, so the first Id handed out is 1.
		/// </summary>
		private static int nextId;

		[Child]
		public AdvisableCollection<Tuple<FieldRelationshipKind, string>> PossibleRelationships { get; private set; } = new AdvisableCollection<Tuple<FieldRelationshipKind, string>>();

		public int Id { get; }

		public bool IsEnabled { get; private set; }

		public bool IsCollection { get; private set; }

		/// <summary>
		/// IsCollection is set only in the constructor, so the weight never changes for an
		/// instance.
		/// </summary>
		public FontWeight FontWeight
		{
			get
			{
				if ( this.IsCollection )
					return FontWeights.Bold;
				else
					return FontWeights.Normal;
			}
		}

		public ICodeElement CodeElement { get; private set; }

		[IgnoreAutoChangeNotification]
		public string MemberName => this.CodeElement.Name;

		public FieldRelationshipKind RelationshipKind { get; set; }

		public override string ToString()
		{
			return string.Format( "{0}: {1}", this.MemberName, this.RelationshipKind );
		}

		public AggregatableFieldViewModel( ICodeElement codeElement )
		{
			this.CodeElement = codeElement;
			this.IsEnabled = true;
			this.IsCollection = this.CodeElement.IsEnumerable();

			this.PossibleRelationships.Add( new Tuple<FieldRelationshipKind, string>( FieldRelationshipKind.Reference, "Reference" ) );
			// Either branch yields three choices in total; Parent is offered only for
			// non-enumerable members, and ChildCollectionOfReferences only for enumerable ones.
			if ( this.IsCollection )
			{
				this.PossibleRelationships.Add( new Tuple<FieldRelationshipKind, string>( FieldRelationshipKind.Child, "Child collection of children" ) );
				this.PossibleRelationships.Add( new Tuple<FieldRelationshipKind, string>( FieldRelationshipKind.ChildCollectionOfReferences, "Child collection of references" ) );
			}
			else
			{
				this.PossibleRelationships.Add( new Tuple<FieldRelationshipKind, string>( FieldRelationshipKind.Child, "Child" ) );
				this.PossibleRelationships.Add( new Tuple<FieldRelationshipKind, string>( FieldRelationshipKind.Parent, "Parent" ) );
			}

			// Names are lowercased before matching. If several recognized attributes appear, the
			// last one wins, and unrecognized ones change nothing.
			foreach ( var attributeTypeName in codeElement.GetCustomAttributeTypeNames() )
			{
				var name = NameUtils.GetTrimmedAttributeName( attributeTypeName ).ToLowerInvariant();
				switch ( name )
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

			// With no recognized attribute, a non-enumerable member defaults to Reference, while
			// an enumerable one keeps None.
			if ( this.RelationshipKind == FieldRelationshipKind.None && !this.IsCollection )
			{
				this.RelationshipKind = FieldRelationshipKind.Reference;
			}

			// The counter can wrap around but is thread safe
			this.Id = System.Threading.Interlocked.Increment(ref nextId);
		}
	}
}
