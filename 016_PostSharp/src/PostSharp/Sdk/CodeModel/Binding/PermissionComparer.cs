using System;
using System.Collections;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;

internal sealed class PermissionComparer : IEqualityComparer<PermissionSetDeclaration>, IEqualityComparer<PermissionDeclaration>
{
	public bool Equals(PermissionSetDeclaration x, PermissionSetDeclaration y)
	{
		if (x.SecurityAction != y.SecurityAction || x.Xml != y.Xml)
		{
			return false;
		}
		else if (x.Xml != null)
		{
			return true;
		}
		else
		{
			return global::PermissionDeclarationComparers<PermissionDeclaration, PermissionComparer>.GetInstance().Equals(x.Attributes, y.Attributes);
		}
	}
	public int GetHashCode(PermissionSetDeclaration obj)
	{
		int answer = (int) obj.SecurityAction;
		if (obj.Xml != null) global::HashCombiner.Combine(ref answer, obj.Xml.GetHashCode());
		else global::HashCombiner.Combine(ref answer, global::PermissionDeclarationComparers<PermissionDeclaration, PermissionComparer>.GetInstance().GetHashCode(obj.Attributes));
		return answer;
	}
	public bool Equals(PermissionDeclaration x, PermissionDeclaration y)
	{
		if (object.ReferenceEquals(x, y)) return true;
		if (!TypeComparer.GetInstance().Equals(x.Type, y.Type)) return false;
		if (!global::MemberValuePairComparers.ipa().Equals(x.Properties, y.Properties)) return false;
		return true;
	}
	public int GetHashCode(PermissionDeclaration obj)
	{
		int answer = obj.Type.GetCanonicalHashCode();
		global::HashCombiner.Combine(ref answer, obj.Type.GetCanonicalHashCode());
		global::HashCombiner.Combine(ref answer, global::PermissionDeclarationComparers<MemberValuePair, MemberValuePairComparers>.GetInstance().GetHashCode(obj.Properties));
		return answer;
	}
}
		



namespace PostSharp.Sdk.CodeModel.Binding
{
	
	public  sealed class SerializedValueComparer : IEqualityComparer<SerializedValue>
	{
		public static SerializedValueComparer GetInstance()
		{
			return instance;
		}
		public  bool Equals(SerializedValue x, SerializedValue y)
		{
			if (object.ReferenceEquals(x, y)) return true;
			if (x == null) return y == null;
			if (y == null) return false;
			return x.IsEquivalentTo(y);
		}
		public  int GetHashCode(SerializedValue obj)
		{
			return obj.GetCanonicalHashCode();
		}
		private static readonly SerializedValueComparer instance = new SerializedValueComparer();

	}

	
	public  sealed class GenericMapComparer : IEqualityComparer<GenericMap>, IEqualityComparer
	{
		private readonly TypeComparer typeComparer = TypeComparer.GetInstance();
		/// <summary>
		/// Private constructor. Use <see cref="GetInstance"/> instead.
		/// </summary>
		private GenericMapComparer()
		{
		}

		public static GenericMapComparer GetInstance()
		{
			return instance;
		}

		public bool Equals(GenericMap x, GenericMap y)
		{
			if (x.GenericMethodParameterCount != y.GenericMethodParameterCount)
				return false;

			if (x.GenericTypeParameterCount != y.GenericTypeParameterCount)
				return false;

			for (int i = 0; i < x.GenericMethodParameterCount; i++)
			{
				if (!typeComparer.Equals(x.GetGenericMethodParameter(i), y.GetGenericMethodParameter(i)))
					return false;
			}

			for (int i = 0; i < x.GenericTypeParameterCount; i++)
			{
				if (!typeComparer.Equals(x.GetGenericTypeParameter(i), y.GetGenericTypeParameter(i)))
					return false;
			}

			return true;
		}

		public int GetHashCode(GenericMap obj)
		{
			int hashCode = global::HashCombiner.Combine(obj.GenericMethodParameterCount, obj.GenericTypeParameterCount);

			for (int i = 0; i < obj.GenericMethodParameterCount; i++)
				global::HashCombiner.Combine(ref hashCode, typeComparer.GetHashCode(obj.GetGenericMethodParameter(i)));

			for (int i = 0; i < obj.GenericTypeParameterCount; i++)
				global::HashCombiner.Combine(ref hashCode, typeComparer.GetHashCode(obj.GetGenericTypeParameter(i)));

			return hashCode;
		}

		public new bool Equals(object x, object y)
		{
			return this.Equals((GenericMap)x, (GenericMap)y);
		}

		public int GetHashCode(object obj)
		{
			return this.GetHashCode((GenericMap)obj);
		}

		private static readonly GenericMapComparer instance = new GenericMapComparer();
	}
}
		
internal static class HashCombiner
{
	public static int Combine(int hash, int value)
	{
		return (hash << 5) + hash + value;
	}

	public static void Combine(ref int hash, int value)
	{
		hash = global::HashCombiner.Combine(hash, value);
	}

	public static int DefaultToOne(int value)
	{
		return value != 0 ? value : 1;
	}
}
		



namespace PostSharp.Sdk.CodeModel.Binding
{
	
	public  sealed class MarshalTypeComparer : IEqualityComparer<MarshalType>
	{
		public static MarshalTypeComparer GetInstance()
		{
			return instance;
		}
		public  bool Equals(MarshalType x, MarshalType y)
		{
			if (object.ReferenceEquals(x, y)) return true;
			if (x == null) return y == null;
			if (y == null) return false;
			return x.IsEquivalentTo(y);
		}
		public  int GetHashCode(MarshalType obj)
		{
			return obj.GetCanonicalHashCode();
		}
		private static readonly MarshalTypeComparer instance = new MarshalTypeComparer();

	}
	
	public  sealed class MethodComparer : IEqualityComparer<IMethod>
	{
		private readonly bool compareDeclaringType;

		/// <summary>
		/// Initializes a new <see cref="MethodComparer"/>.
		/// </summary>
		/// <param name="compareDeclaringType">Determines if the comparison also compares the declaring type.</param>
		private MethodComparer(bool compareDeclaringType)
		{
#pragma warning disable 612,618
			this.compareDeclaringType = compareDeclaringType;
#pragma warning restore 612,618
		}

#pragma warning disable 612,618
		public static MethodComparer GetInstance()
		{
			return withDeclaringType;
		}
#pragma warning restore 612,618

		/// <summary>
		/// Gets the shared instance for the given value of <paramref name="compareDeclaringType"/>.
		/// </summary>
		/// <param name="compareDeclaringType">Determines whether comparison uses declaring type.</param>
		/// <returns>An instance of <see cref="MethodComparer"/> class.</returns>
#pragma warning disable 612,618
		internal static MethodComparer GetInstanceFor(bool compareDeclaringType)
		{
			return compareDeclaringType ? withDeclaringType : withoutDeclaringType;
		}
#pragma warning restore 612,618

		bool IEqualityComparer<IMethod>.Equals(IMethod x, IMethod y)
		{
#pragma warning disable 612,618
			if (this.compareDeclaringType)
				return x.DefinitionMatchesReference(y, BindingOptions.BindingEqualityOptions);
#pragma warning restore 612,618

			if (x == null && y == null) return true;
			if (x == null || y == null) return false;

			if (x.Name != y.Name)
				return false;

#pragma warning disable 612,618
			return ((IMethodSignature) x).DefinitionMatchesReference((IMethodSignature) y, BindingOptions.BindingEqualityOptions);
#pragma warning restore 612,618
		}

		public int GetHashCode(IMethod obj)
		{
#pragma warning disable 612,618
			int hashCode = obj.Name.GetHashCode();
			hashCode = global::HashCombiner.Combine(hashCode, ((IMethodSignature) obj).ParameterCount);
			for (int i = 0; i < ((IMethodSignature) obj).ParameterCount; i++)
				hashCode = global::HashCombiner.Combine(hashCode, ((IMethodSignature) obj).GetParameterType(i).GetCanonicalHashCode());
#pragma warning restore 612,618

			return hashCode;
		}
		
		private static readonly MethodComparer withDeclaringType = new MethodComparer(true);
		private static readonly MethodComparer withoutDeclaringType = new MethodComparer(false);
	}
	
	public  sealed class MethodSignatureComparer : IEqualityComparer<IMethodSignature>
	{
		private readonly BindingOptions bindingOptions;

		public MethodSignatureComparer(BindingOptions bindingOptions)
		{
			this.bindingOptions = bindingOptions;
		}

		/// <summary>
		/// Singleton instance.
		/// </summary>
		public static MethodSignatureComparer GetInstance()
		{
			return defaultInstance;
		}

		/// <summary>
		/// Returns the instance of <see cref="MethodSignatureComparer"/>.
		/// Calling this method is typically faster than calling an explicit constructor.
		/// </summary>
		/// <param name="respectCallingConvention">True if the constructed comparer must compare calling conventions.</param>
		/// <returns>The instance of <see cref="MethodSignatureComparer"/>.</returns>
		public static MethodSignatureComparer GetInstance(bool respectCallingConvention)
		{
			return respectCallingConvention ? callingConventionInstance : defaultInstance;
		}
		public bool Equals(IMethodSignature x, IMethodSignature y)
		{
#pragma warning disable 612,618
			return x.DefinitionMatchesReference(y, this.bindingOptions);
#pragma warning restore 612,618
        }

		public int GetHashCode(IMethodSignature obj)
		{
#pragma warning disable 612,618
			int h = obj.ParameterCount;
			global::HashCombiner.Combine(ref h, (int) obj.CallingConvention);
			global::HashCombiner.Combine(ref h, obj.GenericParameterCount);
			global::HashCombiner.Combine(ref h, obj.ReturnType.GetCanonicalHashCode());
			for (int i = 0; i < obj.ParameterCount; i++)
				global::HashCombiner.Combine(ref h, obj.GetParameterType(i).GetCanonicalHashCode());
			return h;
#pragma warning restore 612,618
		}
		
		private static readonly MethodSignatureComparer defaultInstance = new MethodSignatureComparer(BindingOptions.BindingEqualityOptions);
		private static readonly MethodSignatureComparer callingConventionInstance = new MethodSignatureComparer(BindingOptions.RequireEquality | BindingOptions.IgnoreProcessorArchitecture | BindingOptions.RespectCallingConvention);

	}
	
	public  sealed class TypeComparer : IEqualityComparer<ITypeSignature>, IEqualityComparer<TypeSignature>,
		IEqualityComparer<IList<ITypeSignature>>, IEqualityComparer
	{
		private TypeComparer()
		{
		}

		public static TypeComparer GetInstance()
		{
			return instance;
		}

		#region IEqualityComparer Members

		public new bool Equals(object x, object y)
		{
			ITypeSignatureInternal first = x as ITypeSignatureInternal;
			ITypeSignatureInternal second = y as ITypeSignatureInternal;

			if (first == null) throw new ArgumentException("This argument should be of type IType.", "x");
			if (first == null) throw new ArgumentException("This argument should be of type IType.", "y");

			return first.Equals(second, BindingOptions.Default);
        }

		public int GetHashCode(object obj)
		{
			ITypeSignatureInternal first = obj as ITypeSignatureInternal;
			if (first == null) throw new ArgumentException("The object is either null either of the wrong type.", "obj");
			return GetHashCode((ITypeSignature)first);
        }

		#endregion

		#region IEqualityComparer<ITypeSignature> Members

		public new bool Equals(ITypeSignature x, ITypeSignature y)
		{
			if (x == null || y == null) return false;
			return ((IEquatable<ITypeSignature>) x).Equals(y);
        }

        public int GetHashCode(ITypeSignature obj)
        {
			return obj.GetCanonicalHashCode();
		}

		#endregion

		#region IEqualityComparer<TypeSignature> Members

		public new bool Equals(TypeSignature x, TypeSignature y)
		{
			if (x == null || y == null) return false;
			return ((ITypeSignatureInternal) x).Equals(y, BindingOptions.Default);
		}

		public int GetHashCode(TypeSignature obj)
		{
			return GetHashCode((ITypeSignature) obj);
		}

		#endregion

		#region IEqualityComparer<IList<ITypeSignature>> Members

		public new bool Equals(IList<ITypeSignature> x, IList<ITypeSignature> y)
		{
			if (x == null || y == null) return false;
			if (x.Count != y.Count) return false;
			for (int i = 0; i < x.Count; i++)
			{
				if (!Equals(x[i], y[i])) return false;
			}
			return true;
		}

		public int GetHashCode(IList<ITypeSignature> obj)
		{
			int h = obj.Count;
			
			foreach (ITypeSignature s in obj)
				global::HashCombiner.Combine(ref h, s.GetCanonicalHashCode());

			return h;
		}
		
		#endregion

		private static readonly TypeComparer instance = new TypeComparer();

	}

}
		



namespace PostSharp.Sdk.CodeModel.Collections
{
	/// <summary>
	/// Set of helper methods for code model collections.
	/// </summary>
	public static class CollectionHelper
	{
		[Obsolete("This method has been renamed AddRangeClonedTo remove an ambiguity in the order of parameter.")]
		public static void AddRangeCloned<T>( this ICollection<T> sourceCollection, PostSharp.Sdk.Collections.IPreAllocatedCollection<T> targetCollection, ModuleDeclaration targetModule ) where T : ICloneableModuleElement
		{
			AddRangeClonedTo( sourceCollection, targetCollection, targetModule );
		}

		/// <summary>
		/// Adds a set of cloned elements to a collection.
		/// </summary>
		/// <typeparam name="T">Type of element of the <paramref name="targetCollection"/>.</typeparam>
		/// <param name="targetCollection">Collection to which cloned elements should be added.</param>
		/// <param name="targetModule"><see cref="ModuleDeclaration"/> parent of the <paramref name="targetCollection"/>.</param>
		/// <param name="sourceCollection">Collection of source elements known to be declared in the <see cref="ModuleDeclaration"/> owning of 
		/// the <paramref name="targetCollection"/>.</param>
		public static void AddRangeClonedTo<T>( this ICollection<T> sourceCollection, PostSharp.Sdk.Collections.IPreAllocatedCollection<T> targetCollection, ModuleDeclaration targetModule ) where T : ICloneableModuleElement
		{
			if ( sourceCollection.Count == 0 )
				return;

			targetCollection.EnsureCapacity( ((ICollection<T>) targetCollection).Count + sourceCollection.Count );

			foreach ( T element in sourceCollection )
				((ICollection<T>) targetCollection).Add( (T) (object) element.Clone( targetModule ) );
		}
	}

	/// <summary>
	/// Abstract class for collections of positioned declarations, i.e. <see cref="Declaration"/>s that have a property
	/// <see cref="Name"/> and implement the <see cref="IPositioned"/> and <see cref="INamed"/> interfaces.
	/// </summary>
	/// <typeparam name="T0">Item type of the collection.</typeparam>
	public abstract class PositionedDeclarationCollection<T0> : ElementCollection<T0> where T0 : NamedPositionedMetadataDeclaration
	{
		/// <summary>
		/// Initializes a new <see cref="PositionedDeclarationCollection&lt;T&gt;"/>.
		/// </summary>
		/// <param name="parent">Parent <see cref="Declaration"/>.</param>
		/// <param name="role">Role.</param>
		internal PositionedDeclarationCollection(Declaration parent, string role) : base(parent, role) 
		{
		}

		internal override global::PostSharp.Sdk.Collections.ICollectionFactory<T0> GetCollectionFactory()
		{
			return PositionedDeclarationCollection<T0>.collectionFactory;
		}

		/// <summary>
		/// Gets an enumerator that sorts elements of this collection by their position in the file.
		/// </summary>
		/// <returns>An <see cref="IEnumerator&lt;T&gt;"/> instance.</returns>
		public IEnumerable<T0> GetByEmitOrder()
		{
			PositionedIndexedCollection byEmitOrderCollection = (PositionedIndexedCollection) (object) GetLoadedItems();
			if (byEmitOrderCollection == null) return PostSharp.Sdk.Collections.EmptyCollection<T0>.GetInstance();
			else return byEmitOrderCollection.GetEmitOrderValues();
		}

		private static readonly PositionedIndexedCollectionFactory collectionFactory = new PositionedIndexedCollectionFactory();

		internal class PositionedIndexedCollection : PostSharp.Sdk.Collections.IndexedCollection<T0>
		{
			/// <summary>
			/// Initializes a new <see cref="PositionedDeclarationCollection&lt;T&gt;.PositionedIndexedCollection"/>.
			/// </summary>
			public PositionedIndexedCollection(int capacity) :
				base(new PostSharp.Sdk.Collections.ICollectionFactory<T0>[] {IndexFactory}, capacity)
			{
			}

			/// <summary>
			/// Initializes a new <see cref="PositionedDeclarationCollection&lt;T&gt;.PositionedIndexedCollection"/>.
			/// </summary>
			protected PositionedIndexedCollection(PostSharp.Sdk.Collections.ICollectionFactory<T0>[] indexFactories, int capacity) : base(indexFactories, capacity)
			{
			}
			
			/// <summary>
			/// Gets an enumerator that sorts elements by their position in the file.
			/// </summary>
			/// <returns>An <see cref="IEnumerator&lt;T&gt;"/> instance.</returns>
			public IEnumerable<T0> GetEmitOrderValues()
			{
				return GetOrderedValues(0);
			}
			
			protected readonly static global::OrdinalSortedIndexFactory<T0> IndexFactory = new global::OrdinalSortedIndexFactory<T0>();

		}

		private  class PositionedIndexedCollectionFactory : PostSharp.Sdk.Collections.IndexedCollectionFactory<T0>
		{
			protected override PostSharp.Sdk.Collections.IndexedCollection<T0> CreateCollection( int capacity)
			{
				return new PositionedDeclarationCollection<T0>.PositionedIndexedCollection(capacity);
			}
		}
	}
}
		



namespace PostSharp.Sdk.CodeModel.Collections
{
	/// <summary>
	/// Directory of <see cref="MetadataDeclaration"/>s that is much more efficient for random access
	/// than a <see cref="IDictionary"/> based on the <see cref="MetadataToken"/> hash.
	/// </summary>
	public  class MetadataDeclarationDirectory<T0> : IDictionary<MetadataDeclaration, T0>
	{
		/// <summary>
		/// The <see cref="ModuleDeclaration"/> to which the current <see cref="MetadataDeclarationDirectory&lt;T0&gt;"/>
		/// is applied.
		/// </summary>
		private readonly ModuleDeclaration module;

		/// <summary>
		/// Array of <see cref="ExtensibleArray&lt;T&gt;"/> indexed by the <see cref="MetadataToken.TokenType"/>. The
		/// item may be null.
		/// </summary>
		private readonly PostSharp.Sdk.Collections.ExtensibleArray<T0>[] arrays;

		/// <summary>
		/// Initializes a new <see cref="MetadataDeclarationDirectory&lt;T&gt;"/>.
		/// </summary>
		/// <param name="module">The parent <see cref="ModuleDeclaration"/>.</param>
		public MetadataDeclarationDirectory(ModuleDeclaration module)
		{
			this.module = module;
			this.arrays = new PostSharp.Sdk.Collections.ExtensibleArray<T0>[45];
		}

		void IDictionary<MetadataDeclaration,T0>.Add( MetadataDeclaration key, T0 value )
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Determines whether the <see cref="Dictionary&lt;TKey, TValue&gt;"/> contains the specified key.
		/// </summary>
		/// <param name="key">The <see cref="MetadataDeclaration"/> to be tested.</param>
		/// <returns>
		/// True if <paramref name="key"/> is the parent <see cref="ModuleDeclaration"/>
		/// of the current <see cref="MetadataDeclarationDirectory&lt;T0&gt;"/> and it has
		/// a member with this token. Otherwise, false. False is returned in the case where
		/// the <paramref name="key"/> does not belong to the parent module or the <see cref="MetadataDeclarationDirectory&lt;T0&gt;"/>
		/// has not associated value with this token.
		/// </returns>
		public bool ContainsKey(MetadataDeclaration key)
		{
			return !MetadataDeclarationDirectory<T0>.IsNull(this[key]);
		}

		ICollection<MetadataDeclaration> IDictionary<MetadataDeclaration,T0>.Keys
		{
			get { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Removes the value of a <see cref="MetadataDeclaration"/>.
		/// </summary>
		/// <param name="key">A <see cref="MetadataDeclaration"/>.</param>
		/// <returns>
		/// True if <paramref name="key"/> is in the parent <see cref="ModuleDeclaration"/> and
		/// the value associated to this key is non-null. Otherwise, false.
		/// </returns>
		/// <remarks>
		/// No exception is thrown if the parent module is not the <paramref name="key"/> of false is returned.
		/// </remarks>
		public bool Remove(MetadataDeclaration key)
		{
			int tokenTypeIndex = (int) key.GetTokenType();
			int tokenIndex = key.MetadataToken.GetIndex();

			PostSharp.Sdk.Collections.ExtensibleArray<T0> array = this.arrays[tokenTypeIndex];

			if (array == null)
				return false;

			if (!MetadataDeclarationDirectory<T0>.IsNull(array[tokenIndex]))
			{
				array[tokenIndex] = default(T0);
				return true;
			}

			return false;
		}

		bool IDictionary<MetadataDeclaration,T0>.TryGetValue( MetadataDeclaration key, out T0 value )
		{
			value = this[key];
			return !MetadataDeclarationDirectory<T0>.IsNull(value);
		}

		ICollection<T0> IDictionary<MetadataDeclaration,T0>.Values
		{
			get { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Gets or sets a value associated to a given <see cref="MetadataDeclaration"/>.
		/// </summary>
		/// <param name="key">The <see cref="MetadataDeclaration"/> to be get or set.</param>
		/// <returns>The value associated to this <see cref="MetadataDeclaration"/>.</returns>
		/// <exception cref="ArgumentException">The parent <see cref="ModuleDeclaration"/> of the current
		/// <see cref="MetadataDeclarationDirectory&lt;T0&gt;"/> is not the module containing the token.</exception>
		public T0 this[MetadataDeclaration key]
		{
			get { return this.GetValue(key.MetadataToken); }
			set { this.SetValue(key.MetadataToken, value); }
		}

		private T0 GetValue(MetadataToken token)
		{
			int tokenIndex = token.GetIndex();

			PostSharp.Sdk.Collections.ExtensibleArray<T0> array = this.arrays[token.GetTableIndex()];
			if (array == null) return default(T0);
			else return array[tokenIndex];
		}

		private void SetValue(MetadataToken token, T0 value)
		{
			int tokenTypeIndex = token.GetTableIndex();
			int tokenIndex = token.GetIndex();

			PostSharp.Sdk.Collections.ExtensibleArray<T0> array = this.arrays[tokenTypeIndex];

			if (array == null)
			{
				lock(this)
				{
					// We must check once again, it is now a thread-safe situation.
					array = this.arrays[tokenTypeIndex];
					if (array == null)
					{
						array = new PostSharp.Sdk.Collections.ExtensibleArray<T0>(
							this.module.GetTables().GetTableSize(token.GetTokenType()));
						this.arrays[tokenTypeIndex] = array;
					}
				}
			}

			array[tokenIndex] = value;
		}

		void ICollection<KeyValuePair<MetadataDeclaration,T0>>.Add( KeyValuePair<MetadataDeclaration,T0> item )
		{
			this[item.Key] = item.Value;
		}

		/// <summary>
		/// Removes all receivers in the <see cref="MetadataDeclarationDirectory&lt;T0&gt;"/>.
		/// </summary>
		public void Clear()
		{
			for (int tokenTypeIndex = 0; tokenTypeIndex < this.arrays.Length; tokenTypeIndex++)
				this.arrays[tokenTypeIndex] = null;
		}

		bool ICollection<KeyValuePair<MetadataDeclaration,T0>>.Contains( KeyValuePair<MetadataDeclaration,T0> item )
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Copies the members of the current <see cref="MetadataDeclarationDirectory&lt;T0&gt;"/> into an array.
		/// </summary>
		/// <param name="array">The array.</param>
		/// <param name="arrayIndex">The index in <paramref name="array"/>.</param>
		public void CopyTo(KeyValuePair<MetadataDeclaration,T0>[] array, int arrayIndex)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Gets the number of values in the current <see cref="MetadataDeclarationDirectory&lt;T0&gt;"/>.
		/// </summary>
		public int Count
		{
			get { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Always false.
		/// </summary>
		public bool IsReadOnly
		{
			get { return false; }
		}

		public bool Remove( KeyValuePair<MetadataDeclaration,T0> item )
		{
			T0 existingValue = this[item.Key];

			return
				!MetadataDeclarationDirectory<T0>.IsNull(existingValue) &&
				MetadataDeclarationDirectory<T0>.IsSame(existingValue, item.Value) &&
				this.Remove(item.Key);
		}

		/// <summary>
		/// Initializes a new <see cref="IEnumerator&lt;T&gt;"/>.
		/// </summary>
		/// <returns>The new <see cref="IEnumerator&lt;T&gt;"/>.</returns>
		public IEnumerator<KeyValuePair<MetadataDeclaration,T0>> GetEnumerator()
		{
			for (int tokenTypeIndex = 0; tokenTypeIndex < this.arrays.Length; tokenTypeIndex++)
			{
				PostSharp.Sdk.Collections.ExtensibleArray<T0> array = this.arrays[tokenTypeIndex];

				if ( array != null )
				{
					MetadataTableKind tokenType = (MetadataTableKind) tokenTypeIndex;

					foreach ( KeyValuePair<int, T0> pair in array )
					{
						MetadataToken token = new MetadataToken(tokenType, pair.Key);
						MetadataDeclaration member = module.GetTables().GetDeclaration(token);
						yield return
							new KeyValuePair<MetadataDeclaration, T0>(member, pair.Value);
					}

				}
			}

			yield break;
		}

		private static bool IsNull(T0 value)
		{
			return object.Equals(value, null);
		}

		private static bool IsSame(T0 first, T0 second)
		{
			return object.ReferenceEquals(first, second);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			throw new NotSupportedException();
		}

	}
}
		



/// <summary>
/// Alternative index implementation based on a <see cref="T:System.Collections.Generic.SortedDictionary`2"/>.
/// </summary>
/// <typeparam name="T0">Type of the indexed items. This type must derive from <see cref="T:PostSharp.Sdk.CodeModel.MetadataDeclaration"/>,
/// as keys are compared using the <see cref="P:PostSharp.Sdk.CodeModel.MetadataToken.TotalIndex"/> property.</typeparam>
internal class MetadataTokenIndex<T0> : global::PostSharp.Sdk.Collections.Index<PostSharp.Sdk.CodeModel.MetadataToken, T0> where T0 : PostSharp.Sdk.CodeModel.MetadataDeclaration
{
	/// <summary>
	/// Initializes a new <see cref="T:MetadataTokenIndex`1"/>.
	/// </summary>

	public MetadataTokenIndex() : base(MetadataTokenIndex<T0>.defaultFactory)
	{
	}

	/// <summary>
	/// Gets the key to be used as the index key for a given item.
	/// </summary>
	/// <param name="item">The item to be indexed.</param>
	/// <returns>The key of the item <paramref name="item"/>.</returns>
	protected override PostSharp.Sdk.CodeModel.MetadataToken GetItemKey(T0 item)
	{
		return item.MetadataToken;
	}

	/// <summary>
	/// Default factory (use this static property as much as possible for performance).
	/// </summary>
	private static readonly PostSharp.Sdk.Collections.SortedDictionaryFactory<PostSharp.Sdk.CodeModel.MetadataToken, T0> defaultFactory = new PostSharp.Sdk.Collections.SortedDictionaryFactory<PostSharp.Sdk.CodeModel.MetadataToken, T0>((global::System.Collections.Generic.IComparer<PostSharp.Sdk.CodeModel.MetadataToken>) global::MetadataTokenIndex<T0>.MetadataTokenComparer.Instance);

	private class MetadataTokenComparer : global::System.Collections.Generic.IComparer<PostSharp.Sdk.CodeModel.MetadataToken>
	{
		public int Compare(PostSharp.Sdk.CodeModel.MetadataToken x, PostSharp.Sdk.CodeModel.MetadataToken y)
		{
			return x.GetTotalIndex().CompareTo(y.GetTotalIndex());
		}

		public static MetadataTokenIndex<T0>.MetadataTokenComparer Instance = new MetadataTokenIndex<T0>.MetadataTokenComparer();
	}
}
		



internal class MetadataTokenIndexFactory<T0> : global::PostSharp.Sdk.Collections.IndexFactory<PostSharp.Sdk.CodeModel.MetadataToken, T0> where T0 : PostSharp.Sdk.CodeModel.MetadataDeclaration
{
	public override global::System.Collections.Generic.ICollection<T0> CreateCollection()
	{
		return (global::System.Collections.Generic.ICollection<T0>) new global::MetadataTokenIndex<T0>();
	}
}
		



namespace PostSharp.Sdk.CodeModel.Collections
{
	/// <summary>
	/// Abstract <see cref="ElementCollection&lt;T&gt;"/> bound to an index key.
	/// </summary>
	/// <typeparam name="T0">Type of the items of the collection.</typeparam>
	public abstract class OrdinalDeclarationCollection<T0> : ElementCollection<T0>, IList<T0>, ICollection<T0>, IEnumerable<T0>, IEnumerable
		where T0 : Declaration, PostSharp.Sdk.Collections.IPositioned
	{
		/// <summary>
		/// Initializes a new <see cref="OrdinalDeclarationCollection&lt;T&gt;"/>.
		/// </summary>
		/// <param name="parent">Parent declaration.</param>
		/// <param name="role">Role.</param>
		internal OrdinalDeclarationCollection(Declaration parent, string role) : base(parent, role)
		{
		}

        /// <summary>
        /// Gets the underlying <see cref="T:IIndex&lt;int,T&gt;"/>.
        /// </summary>
		protected internal global::PostSharp.Sdk.Collections.IIndex<int, T0> Implementation
		{
			get { return (PostSharp.Sdk.Collections.IIndex<int, T0>)(object)this.GetLoadedItems(); }
		}

		internal sealed override global::PostSharp.Sdk.Collections.ICollectionFactory<T0> GetCollectionFactory()
		{
			return OrdinalDeclarationCollection<T0>.indexFactory;
		}

		/// <summary>
		/// Gets or sets a collection item given its ordinal index.
		/// </summary>
		/// <param name="index">Index.</param>
		/// <returns>Item having index <paramref name="index"/>.</returns>
		public T0 this[int index]
		{
			get
			{
				PostSharp.Sdk.Collections.IIndex<int, T0> impl = this.Implementation;

				if (impl == null)
					return default(T0);

				return impl.GetFirstValueByKey(index);
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Unlinks an item from the key under which it is stored and adds it again.
		/// </summary>
		/// <param name="item">Item to be relinked.</param>
		/// <param name="oldIndex">The index under which the item is currently stored.</param>
		internal void Reinsert(T0 item, int oldIndex)
		{
			this.Implementation.Remove(item, oldIndex);
			((ICollection<T0>) this.Implementation).Add(item);
		}

		int IList<T0>.IndexOf(T0 item)
		{
			throw new NotSupportedException();
		}

		void IList<T0>.Insert(int index, T0 item)
		{
			throw new NotSupportedException();
		}

		void IList<T0>.RemoveAt(int index)
		{
			throw new NotSupportedException();
		}

		private static readonly global::PostSharp.Sdk.Collections.OrdinalIndexFactory<T0> indexFactory = Sdk.Collections.OrdinalIndexFactory<T0>.UniqueInstance;
	}
}
