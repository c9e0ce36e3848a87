/*
 * Value describing how a container relates to its parent and how its items relate to it, plus two
 * behavior-propagation flags. The public constructor turns both flags on. ResolveDefaults replaces
 * a Default items relationship using the item type, while the container's own relationship may not
 * be Default. Equality and hashing use only the two relationship kinds, and a custom serializer
 * stores all four properties by key.
 */
using PostSharp.Serialization;
using System;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Information about a relationship, based on the aplicable <see cref="RelationshipKind"/>.
    /// </summary>
    [Serializer(typeof(Serializer))]
    public struct RelationshipInfo : IEquatable<RelationshipInfo>
    {
        /// <summary>
        /// Gets relationship of this instance to its parent.
        /// </summary>
        public RelationshipKind Relationship { get; private set; }

        /// <summary>
        /// Gets relationship of this instance's items to this instance.
        /// </summary>
        public RelationshipKind ItemsRelationship { get; private set; }

        /// <summary>
        /// Gets <c>true</c> when <see cref="ChildAttribute.DisableBehaviorPropagation"/> is <c>false</c>.
        /// </summary>
        public bool PropagateBehaviors { get; private set; }

        /// <summary>
        /// Gets a value indicating whether behaviors are propagated to items.
        /// </summary>
        public bool PropagateBehaviorsToItems { get; private set; }

        /// <summary>
        /// Initializes a new <see cref="RelationshipInfo"/> structure.
        /// </summary>
        public RelationshipInfo(RelationshipKind itemsRelationship, RelationshipKind relationship = RelationshipKind.Child)
            : this(itemsRelationship, relationship, true, true)
        {
        }

        /// <summary>
        /// Initializes a new <see cref="RelationshipInfo"/> structure.
        /// </summary>
        internal RelationshipInfo(RelationshipKind itemsRelationship, RelationshipKind relationship, bool propagateBehaviors, bool propagateBehaviorsToItems)
            : this()
        {
            // Only the container's own relationship is checked here, because items may be Default
            // until ResolveDefaults runs. Both default(RelationshipInfo) and deserialization skip
            // this check.
            if (relationship == RelationshipKind.Default)
                throw new ArgumentOutOfRangeException("relationship");

            this.ItemsRelationship = itemsRelationship;
            this.Relationship = relationship;
            this.PropagateBehaviors = propagateBehaviors;
            this.PropagateBehaviorsToItems = propagateBehaviorsToItems;
        }

        internal RelationshipInfo ResolveDefaults(Type itemsType)
        {
            // Returns a new value rather than changing this one. The container relationship and
            // both propagation flags are carried over unchanged.
            if (this.ItemsRelationship == RelationshipKind.Default)
            {
                return new RelationshipInfo(RelationshipHelper.GetDefaultRelationship(itemsType), this.Relationship, this.PropagateBehaviors, this.PropagateBehaviorsToItems);
            }
            else
            {
                return this;
            }
        }

        public bool Equals(RelationshipInfo other)
        {
            // The propagation flags are ignored, so two values that differ only in those flags are
            // equal and share a hash code.
            return this.Relationship == other.Relationship && this.ItemsRelationship == other.ItemsRelationship;
        }

        public override bool Equals(object obj)
        {
            // Null, or a boxed value of another type, is unequal.
            if (obj == null)
                return false;
            return obj is RelationshipInfo && this.Equals((RelationshipInfo)obj);
        }

        public override int GetHashCode()
        {
            // Multiplication binds tighter than XOR. If the kinds cast to 2 and 1, the hash is 2 *
            // 397 = 794, and then 794 ^ 1 = 795.
            return ((short)this.Relationship) * 397 ^ (short)this.ItemsRelationship;
        }

        public static bool operator ==(RelationshipInfo left, RelationshipInfo right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(RelationshipInfo left, RelationshipInfo right)
        {
            return !left.Equals(right);
        }

        public class Serializer : PostSharp.Serialization.ValueTypeSerializer<RelationshipInfo>
        {
            public override void SerializeObject(RelationshipInfo obj, IArgumentsWriter constructorArguments)
            {
                // These keys must match the ones read in DeserializeObject one for one.
                constructorArguments.SetValue("<Relationship>k__BackingField", obj.Relationship, "PostSharp.Patterns.Model.RelationshipInfo");
                constructorArguments.SetValue("<ItemsRelationship>k__BackingField", obj.ItemsRelationship, "PostSharp.Patterns.Model.RelationshipInfo");
                constructorArguments.SetValue("<PropagateBehaviors>k__BackingField", obj.PropagateBehaviors, "PostSharp.Patterns.Model.RelationshipInfo");
                constructorArguments.SetValue("<PropagateBehaviorsToItems>k__BackingField", obj.PropagateBehaviorsToItems, "PostSharp.Patterns.Model.RelationshipInfo");
            }

            public override RelationshipInfo DeserializeObject(IArgumentsReader constructorArguments)
            {
                // The properties are set on a default value, bypassing the constructor, so a
                // stored Default relationship is restored without the ArgumentOutOfRangeException
                // the constructor would throw.
                RelationshipInfo obj = default(RelationshipInfo);

                obj.Relationship = constructorArguments.GetValue<RelationshipKind>("<Relationship>k__BackingField", "PostSharp.Patterns.Model.RelationshipInfo");
                obj.ItemsRelationship = constructorArguments.GetValue<RelationshipKind>("<ItemsRelationship>k__BackingField", "PostSharp.Patterns.Model.RelationshipInfo");
                obj.PropagateBehaviors = constructorArguments.GetValue<bool>("<PropagateBehaviors>k__BackingField", "PostSharp.Patterns.Model.RelationshipInfo");
                obj.PropagateBehaviorsToItems = constructorArguments.GetValue<bool>("<PropagateBehaviorsToItems>k__BackingField", "PostSharp.Patterns.Model.RelationshipInfo");
                return obj;
            }
        }

    }
}
