using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel
{
    // The ordinal of a member in its declaring type, which DeclarationIdentifierGenerator puts in the identifier of a
    // field, method, property or event: given in the order the members are asked for, once per member, so that it is
    // unique among the members of all kinds of the type and stays the same when the weaver adds members.
    public sealed partial class TypeDefDeclaration
    {
        private Dictionary<IMember, int> memberOrdinals;

        internal int GetMemberOrdinal( IMember member )
        {
            if ( this.memberOrdinals == null )
                this.memberOrdinals = new Dictionary<IMember, int>();

            if ( !this.memberOrdinals.TryGetValue( member, out int ordinal ) )
            {
                ordinal = this.memberOrdinals.Count + 1;
                this.memberOrdinals.Add( member, ordinal );
            }

            return ordinal;
        }
    }

    public sealed partial class FieldDefDeclaration : IPositioned
    {
        int IPositioned.Ordinal => this.DeclaringType?.GetMemberOrdinal( this ) ?? int.MaxValue;
    }

    public sealed partial class MethodDefDeclaration : IPositioned
    {
        int IPositioned.Ordinal => this.DeclaringType?.GetMemberOrdinal( this ) ?? int.MaxValue;
    }

    public sealed partial class PropertyDeclaration : IPositioned
    {
        int IPositioned.Ordinal => this.DeclaringType?.GetMemberOrdinal( this ) ?? int.MaxValue;
    }

    public sealed partial class EventDeclaration : IPositioned
    {
        int IPositioned.Ordinal => this.DeclaringType?.GetMemberOrdinal( this ) ?? int.MaxValue;
    }
}
