// Stands in for Microsoft.VisualStudio.Debugger.Clr.DkmClrMethodId of the IDE debugger's engine API (Concord), which
// NuGet does not serve: a method's metadata token and edit-and-continue version. Only what the code uses.
using System;

namespace Microsoft.VisualStudio.Debugger.Clr
{
    public struct DkmClrMethodId : IEquatable<DkmClrMethodId>
    {
        public DkmClrMethodId(int token, uint version)
        {
            this.Token = token;
            this.Version = version;
        }

        public int Token { get; }

        public uint Version { get; }

        public bool Equals(DkmClrMethodId other) => this.Token == other.Token && this.Version == other.Version;

        public override bool Equals(object obj) => obj is DkmClrMethodId other && this.Equals(other);

        public override int GetHashCode() => (this.Token * 397) ^ (int)this.Version;

        public static bool operator ==(DkmClrMethodId left, DkmClrMethodId right) => left.Equals(right);

        public static bool operator !=(DkmClrMethodId left, DkmClrMethodId right) => !left.Equals(right);
    }
}
