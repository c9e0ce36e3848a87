/*
 * Immutable record of a compiler's four-part version and name, as read from or written to Windows
 * PDB symbols; ToString renders it as the name followed by the dotted version.
 */
using System;

namespace PostSharp.Platform.WindowsPdb
{
    internal class PdbCompilerInfo
    {
        public ushort Major { get; }
        public ushort Minor { get; }
        public ushort Build { get; }
        public ushort Revision { get; }
        public string Name { get; }

        public PdbCompilerInfo(ushort major, ushort minor, ushort build, ushort revision, string name)
        {
            this.Major = major;
            this.Minor = minor;
            this.Build = build;
            this.Revision = revision;
            this.Name = name;
        }

        public override string ToString()
        {
            return String.Format("{0} {1}.{2}.{3}.{4}", this.Name, this.Major, this.Minor, this.Build, this.Revision);
        }
    }
}
