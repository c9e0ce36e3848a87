/*
 * Renumbers a module's metadata declarations into new tokens, with one table per metadata table
 * kind. Each TokenTable maps an old row id to a new row, handed out in the order declarations are
 * first requested, and it also keeps the reverse array from new row to declaration. GetToken and
 * GetTokenRange assign rows on demand, while GetMappedToken and GetDeclaration only read rows that
 * were already assigned. GetSize and GetSizes report how many rows each table has given out.
 */
using System;
using System.Collections;
using PostSharp.Sdk.CodeModel;

internal class TokenMapper
{
	private readonly TokenTable[] maps;

	private readonly ModuleDeclaration module;

	public TokenMapper(ModuleDeclaration module, int[] newTableSizes)
	{
		this.module = module;
		// Slot i serves table kind i, so newTableSizes must have at least as many entries as this
		// array.
		this.maps = new TokenTable[45];
		for (int i = 0; i < this.maps.Length; i++)
		{
			// The table index sits in the top byte of the token type, and GetMapIndexFromTokenType
			// undoes this shift.
			TokenType tokenType = (TokenType)(i << 24);
			this.maps[i] = new TokenTable(tokenType, module.MetadataDeclarationTables.GetTable((MetadataTableKind)i), newTableSizes[i]);
		}
	}

	public MetadataToken GetToken(MetadataDeclaration declaration)
	{
		bool flag = true;
		MetadataToken result;
		this.GetMap(declaration.MetadataToken.GetTokenType()).Map(declaration, ref flag, out result);
		return result;
	}

	public MetadataDeclaration GetDeclaration(MetadataToken token)
	{
		return this.GetMap(token.GetTokenType()).ResolveDeclaration(token);
	}

	public void GetToken(MetadataDeclaration declaration, out MetadataToken token, out bool isNew)
	{
		if (declaration == null)
		{
			token = MetadataToken.Null;
			isNew = false;
			return;
		}
		// This compares references, so an equal but distinct module object is still rejected.
		if ((object)declaration.Module != (object)this.module)
		{
			throw new ArgumentOutOfRangeException("declaration", "Module mismatch.");
		}
		bool flag = true;
		this.GetMap(declaration.MetadataToken.GetTokenType()).Map(declaration, ref flag, out token);
		// Map clears the flag when the declaration already had a row, so isNew is true only for a
		// fresh assignment.
		isNew = flag;
	}

	public int GetSize(MetadataTableKind table)
	{
		return this.maps[(int)table].Size;
	}

	public int[] GetSizes()
	{
		int[] array = new int[this.maps.Length];
		for (int i = 0; i < array.Length; i++)
		{
			array[i] = this.maps[i].Size;
		}
		return array;
	}

	/// <summary>
	/// With rows 3, 4 and 5 assigned in turn, the range is row 3 to row 5; an empty sequence gives
	/// a range of two null tokens.
	/// </summary>
	public Range<MetadataToken> GetTokenRange(TokenType tokenType, IEnumerable declarations)
	{
		MetadataToken first = MetadataToken.Null;
		MetadataToken second = MetadataToken.Null;
		TokenTable map = this.GetMap(tokenType);
		foreach (MetadataDeclaration declaration in declarations)
		{
			bool create = true;
			map.Map(declaration, ref create, out second);
			if (first.IsNull)
			{
				first = second;
			}
		}
		return new Range<MetadataToken>(first, second);
	}

	public MetadataToken GetMappedToken(MetadataToken token)
	{
		if (token.IsNull)
		{
			return MetadataToken.Null;
		}
		TokenTable map = this.GetMap(token.GetTokenType());
		if (map != null)
		{
			return map.ResolveToken(token);
		}
		return MetadataToken.Null;
	}

	private TokenTable GetMap(TokenType tokenType)
	{
		int num = TokenMapper.GetMapIndexFromTokenType(tokenType);
		return this.maps[num];
	}

	private static int GetMapIndexFromTokenType(TokenType tokenType)
	{
		int num = (int)tokenType >> 24;
		return num;
	}

	private sealed class TokenTable
	{
		/// <summary>
		/// Holds the new row plus one, so that 0 means the old row is not mapped yet.
		/// </summary>
		private readonly int[] tokenIndexTable;

		private readonly MetadataDeclaration[] declarations;

		private readonly TokenType tokenType;

		public int Size { get; private set; }

		public TokenTable(TokenType tokenType, int oldTableCapacity, int newTableCapacity)
		{
			this.tokenIndexTable = new int[oldTableCapacity];
			this.declarations = new MetadataDeclaration[newTableCapacity];
			this.tokenType = tokenType;
		}

		public void Map(MetadataDeclaration declaration, ref bool create, out MetadataToken token)
		{
			int num = declaration.MetadataToken.GetRowId();
			int num2 = this.tokenIndexTable[num];
			// Example: Size is 0 and old row 7 is seen first, so it gets new row 0,
			// tokenIndexTable[7] becomes 1 and Size becomes 1; a later call reads 1 and returns
			// row 0 again.
			if (num2 == 0)
			{
				if (create)
				{
					token = new MetadataToken(this.tokenType, this.Size);
					num2 = this.Size;
					this.tokenIndexTable[num] = num2 + 1;
					this.declarations[num2] = declaration;
					this.Size = this.Size + 1;
				}
				else
				{
					token = MetadataToken.Null;
				}
			}
			else
			{
				token = new MetadataToken(this.tokenType, num2 - 1);
				create = false;
			}
		}

		public MetadataToken ResolveToken(MetadataToken token)
		{
			// For an old row that was never mapped, the stored 0 gives row -1.
			return new MetadataToken(this.tokenType, this.tokenIndexTable[token.GetRowId()] - 1);
		}

		public MetadataDeclaration ResolveDeclaration(MetadataToken token)
		{
			// Indexed by the new row id, not the old one.
			return this.declarations[token.GetRowId()];
		}

		public override string ToString()
		{
			return string.Format("{{Mapping TokenType={0}, Capacity={1}, Size={2}}}", this.tokenType, this.tokenIndexTable.Length, this.Size);
		}
	}
}
