/*
 * Identifies a type that derives from a parent type, keyed by the child type and the generic map
 * to the parent. Equality compares only these two parts, not the parent.
 */
using System;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;

namespace PostSharp.Sdk.Extensibility.Tasks
{
	public sealed class DerivedTypeInfo : IEquatable<DerivedTypeInfo>
	{
		private readonly int hashCode;
		private TypeDefDeclaration parentType;
		private TypeDefDeclaration childType;
		private GenericMap genericMapToParent;

		internal DerivedTypeInfo(TypeDefDeclaration parentType, TypeDefDeclaration childType, GenericMap genericMap)
		{
			this.ParentType = parentType;
			this.ChildType = childType;
			this.GenericMapToParent = genericMap;
			// The hash is computed once from the same two parts that Equals compares, so unequal
			// instances can usually be rejected with one integer comparison.
			this.hashCode = HashCombiner.Combine(childType.GetHashCode(), GenericMapComparer.GetInstance().GetHashCode(genericMap));
		}

		public TypeDefDeclaration ParentType
		{
			get { return this.parentType; }
			private set { this.parentType = value; }
		}

		public TypeDefDeclaration ChildType
		{
			get { return this.childType; }
			private set { this.childType = value; }
		}

		public GenericMap GenericMapToParent
		{
			get { return this.genericMapToParent; }
			private set { this.genericMapToParent = value; }
		}

		public bool Equals(DerivedTypeInfo other)
		{
			if (ReferenceEquals(other, null))
				return false;

			// Differing cached hashes end the check before the map comparison. The child is then
			// compared by reference, not by value.
			if (other.hashCode != this.hashCode)
				return false;

			if (!ReferenceEquals(other.ChildType, this.ChildType))
				return false;

			return GenericMapComparer.GetInstance().Equals(other.GenericMapToParent, this.GenericMapToParent);
		}

		[Obsolete]
		public KeyValuePair<TypeDefDeclaration, GenericMap> ToKeyValuePair()
		{
			return new KeyValuePair<TypeDefDeclaration, GenericMap>(this.ChildType, this.GenericMapToParent);
		}
	}
}
