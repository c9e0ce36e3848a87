using System;
using System.Collections.Generic;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Collections;

/// <summary>
/// An abstract collection of <see cref="NamedPositionedMetadataDeclaration"/>.
/// </summary>
/// <typeparam name="T">Type of the declarations in the collection.</typeparam>
/// <remarks>
/// <para>The items in <see cref="PositionedDeclarationCollection{T}"/> are sorted by the <see cref="NamedPositionedMetadataDeclaration.Position"/>
/// of the element of type <i>T</i> they contain.</para>
/// <para>Indexing is fixed to case sensitive and cannot be changed.</para>
/// </remarks>
public abstract class PositionedDeclarationCollection<T> : ElementCollection<T>
	where T : NamedPositionedMetadataDeclaration
{
	/// <summary>
	/// Index 0 is always the ordinal index that keeps items in emit order. Derived implementations
	/// add their own indexes after it.
	/// </summary>
	internal class PositionedDeclarationCollectionImpl : IndexedCollection<T>
	{
		protected static readonly OrdinalIndexFactory<T> OrdinalIndexFactory = new();

		public PositionedDeclarationCollectionImpl(int capacity) : base(new ICollectionFactory<T>[] { OrdinalIndexFactory }, capacity) { }

		/// <summary>
		/// The factory array must keep OrdinalIndexFactory at position 0, because GetByEmitOrder
		/// reads index 0 and name lookups in derived classes read index 1.
		/// </summary>
		protected PositionedDeclarationCollectionImpl(ICollectionFactory<T>[] indexFactories, int capacity) :
			base(indexFactories, capacity) { }

		public IEnumerable<T> GetByEmitOrder() => GetOrderedValues(0);
	}

	private static readonly PositionedDeclarationCollectionImplFactory factory = new();

	private class PositionedDeclarationCollectionImplFactory : IndexedCollectionFactory<T>
	{
		protected override IndexedCollection<T> CreateCollection(int capacity) => new PositionedDeclarationCollectionImpl(capacity);
	}

	internal PositionedDeclarationCollection(Declaration parent, string role)
		: base(parent, role) { }

	internal override ICollectionFactory<T> GetCollectionFactory() => factory;

	/// <summary>
	/// Gets all items in the collection ordered by emit time (<see cref="NamedPositionedMetadataDeclaration.Position"/>).
	/// </summary>
	public IEnumerable<T> GetByEmitOrder()
	{
		// The cast requires GetCollectionFactory to produce a PositionedDeclarationCollectionImpl.
		// A null Implementation is reported as an empty sequence.
		var impl = (PositionedDeclarationCollectionImpl)Implementation;

		return impl == null ? EmptyCollection<T>.GetInstance() : impl.GetByEmitOrder();
	}
}

/// <summary>
/// Base class for collections that store <see cref="NamedPositionedMetadataDeclaration"/> and require
/// quick retrieval by name.
/// </summary>
/// <typeparam name="T">Type of the collection's items.</typeparam>
/// <remarks>
/// <para>The items in <see cref="PositionedDeclarationCollection{T}"/> are sorted by the <see cref="NamedPositionedMetadataDeclaration.Position"/>
/// of the element of type <i>T</i> they contain.</para>
/// <para>Indexing is fixed to case sensitive and cannot be changed.</para>
/// </remarks>
public abstract class NonUniquelyNamedPositionedDeclarationCollection<T> : PositionedDeclarationCollection<T>
	where T : NamedPositionedMetadataDeclaration
{
	private sealed class CollectionImpl : PositionedDeclarationCollectionImpl
	{
		/// <summary>
		/// Index 1 is a case-sensitive name index that allows several items with the same name.
		/// </summary>
		private static readonly ICollectionFactory<T>[] indexFactories =
			new ICollectionFactory<T>[] { OrdinalIndexFactory, NonUniqueNameIndexFactory<T>.CaseSensitive };

		public CollectionImpl(int capacity)
			: base(indexFactories, capacity) { }

		public T GetOneByName(string name)
		{
			// When no item has the name, value keeps its default, so null is returned.
			TryGetFirstValueByKey(1, name, out var value);
			return value;
		}

		public IEnumerable<T> GetByName(string name) => GetValuesByKey(1, name);

		/// <summary>
		/// Must be called after an item is renamed, with the name it had before. Otherwise index 1
		/// still files it under the old key.
		/// </summary>
		internal void OnItemNameChanged(T item, string oldName) => OnItemPropertyChanged(1, item, oldName);
	}

	private class CollectionImplFactory : IndexedCollectionFactory<T>
	{
		protected override IndexedCollection<T> CreateCollection(int capacity) => new CollectionImpl(capacity);
	}

	private static readonly CollectionImplFactory collectionImplFactory = new();

	internal NonUniquelyNamedPositionedDeclarationCollection(Declaration parent, string role)
		: base(parent, role) { }

	internal override ICollectionFactory<T> GetCollectionFactory() => collectionImplFactory;

	/// <summary>
	/// Gets a collection of items with a given name. These items are found by means of the indexing
	/// defined in this collection; this has an important impact on performance.
	/// </summary>
	/// <param name="name">Name of items to retrieve.</param>
	/// <returns>A collection of items of type <typeparamref name="T"/> that are members of this
	/// <see cref="NonUniquelyNamedPositionedDeclarationCollection{T}"/> and have their <see cref="NamedDeclaration.Name"/>
	/// member equal to <paramref name="name"/>.</returns>
	public IEnumerable<T> GetByName(string name)
	{
		var impl = (CollectionImpl)Implementation;

		return impl == null ? EmptyCollection<T>.GetInstance() : impl.GetByName(name);
	}

	/// <summary>
	/// Gets the unique instance of an item in the collection that has a given name. This item is found by
	/// means of the indexing defined in this collection; this has an important impact on performance.
	/// </summary>
	/// <param name="name">Name of items to retrieve.</param>
	/// <returns>The item in this collection whose <see cref="NamedDeclaration.Name"/> member is equal to
	/// <paramref name="name"/>, or <b>null</b> if there is no item having the specified name.</returns>
	public T GetOneByName(string name)
	{
		var impl = (CollectionImpl)Implementation;

		return impl == null ? null : impl.GetOneByName(name);
	}

	/// <summary>
	/// Gets a name that is not used in the collection.
	/// </summary>
	/// <param name="format">Name format. This parameter must contain one placeholder &quot;{0} that will be
	/// replaced by an integer number. For instance if we are looking for the name of a delegate declaration in
	/// the module <b>m</b>, we would give the value &quot;&lt;&gt;T{0}.&lt;&gt;Delegate&quot;, as it is the
	/// naming convention in C#.</param>
	/// <returns>A name that does not already exist in this collection, following the format described above.</returns>
	public string GetUniqueName(string format)
	{
		// The empty string is tried first, so the bare name wins when free. Format must contain
		// {0}, or every candidate equals this one.
		var name = string.Format(System.Globalization.CultureInfo.InvariantCulture, format, "");

		if (GetOneByName(name) == null)
			return name;

		// Numbering starts at 2, because the unnumbered name counts as the first. "<>T{0}" yields
		// "<>T", then "<>T2", "<>T3".
		var i = 2;

		while (true)
		{
			name = string.Format(System.Globalization.CultureInfo.InvariantCulture, format, i);

			if (GetOneByName(name) == null)
				return name;

			i++;
		}
	}

	/// <summary>
	/// Unlike the lookups, this does not tolerate a null Implementation.
	/// </summary>
	internal void OnItemNameChanged(T item, string oldName) => ((CollectionImpl)Implementation).OnItemNameChanged(item, oldName);
}

/// <summary>
/// Base class for collections that store <see cref="NamedPositionedMetadataDeclaration"/> and require
/// quick retrieval by name.
/// </summary>
/// <typeparam name="T">Type of the collection's items.</typeparam>
/// <remarks>
/// <para>The items in the collection are guaranteed to be sorted by the value of the <see cref="NamedPositionedMetadataDeclaration.Position"/>
/// property. This collection supports fast retrieval of a given item.</para>
/// <para>This collection guarantees that at most one item is stored with a given name</para>
/// <para>Indexing is fixed to case sensitive and cannot be changed.</para>
/// </remarks>
public abstract class UniquelyNamedPositionedDeclarationCollection<T> : PositionedDeclarationCollection<T>
	where T : NamedPositionedMetadataDeclaration
{
	private sealed class CollectionImpl : PositionedDeclarationCollectionImpl
	{
		/// <summary>
		/// Index 1 is a unique name index, so at most one item is stored per name.
		/// </summary>
		private static readonly ICollectionFactory<T>[] collectionFactories =
			new ICollectionFactory<T>[] { OrdinalIndexFactory, UniqueNameIndexFactory<T>.Instance };

		public CollectionImpl(int capacity)
			: base(collectionFactories, capacity) { }

		public T GetByName(string name)
		{
            TryGetFirstValueByKey(1, name, out var value);
			return value;
		}

		internal void OnItemNameChanged(T item, string oldName) => OnItemPropertyChanged(1, item, oldName);
	}

	private class CollectionImplFactory : IndexedCollectionFactory<T>
	{
		protected override IndexedCollection<T> CreateCollection(int capacity) => new CollectionImpl(capacity);
	}

	private static readonly CollectionImplFactory orderedEmitFactory = new();

	internal UniquelyNamedPositionedDeclarationCollection(Declaration parent, string role)
		: base(parent, role) { }

	internal override ICollectionFactory<T> GetCollectionFactory() => orderedEmitFactory;

	/// <summary>
	/// Gets a name that is not used in the collection.
	/// </summary>
	/// <param name="format">Name format. This parameter must contain one placeholder &quot;{0} that will be
	/// replaced by an integer number. For instance if we are looking for the name of a delegate declaration in
	/// the namespace <b>n</b>, we would give the value &quot;Delegate&quot;, as it is the
	/// naming convention in C# for delegates nested in namespaces.</param>
	/// <returns>A name that does not already exist in this collection, following the format described above.</returns>
	/// <remarks>
	/// If <paramref name="format"/> does not contain a placeholder (&quot;{0}&quot;), this placeholder
	/// will be automatically added in the end of the format string.
	/// </remarks>
	public string GetUniqueName(string format)
	{
		// The test looks for "{0" rather than "{0}" so that a placeholder with a format, such as
		// "{0:D3}", is kept. "Delegate" becomes "Delegate{0}", yielding "Delegate", then
		// "Delegate2".
		if (!format.Contains("{0"))
			format += "{0}";

		var name = string.Format(System.Globalization.CultureInfo.InvariantCulture, format, "");

		if (GetByName(name) == null)
			return name;

		// Numbering starts at 2, because the unnumbered name counts as the first.
		var i = 2;

		while (true)
		{
			name = string.Format(System.Globalization.CultureInfo.InvariantCulture, format, i);

			if (GetByName(name) == null)
				return name;

			i++;
		}
	}

    /// <summary>
    /// Finds an item given its certainly-unique name.
    /// In case of duplicates, the first of the duplicates is returned.
    /// </summary>
    public T GetByName(string name)
    {
        var impl = (CollectionImpl)Implementation;

        return impl == null ? null : impl.GetByName(name);
    }

	internal void OnItemNameChanged(T item, string oldName) => ((CollectionImpl)Implementation).OnItemNameChanged(item, oldName);
}
