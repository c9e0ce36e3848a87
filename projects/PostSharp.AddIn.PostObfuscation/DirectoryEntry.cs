namespace PostSharp.AddIn.PostObfuscation
{
    /// <summary>
    /// A member of a member-name table (<c>PostSharp.MemberNameTable.*</c> resource): its name, its signature (reflection
    /// name, for a method with parameters), its declaring type (namespace and type, nested types after <c>+</c>) and
    /// assembly, and the hint (the member's token: its table in the high byte).
    /// </summary>
    internal sealed class DirectoryEntry
    {
        public string Name { get; set; }

        public string Signature { get; set; }

        public string DeclaringType { get; set; }

        public string DeclaringAssembly { get; set; }

        public uint Hint { get; set; }
    }
}
