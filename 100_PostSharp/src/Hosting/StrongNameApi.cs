/*
 * Abstract strong-name operations: reading key information from a key pair, and signing a file
 * with a key pair and flags, which returns a byte array.
 */
namespace PostSharp.Hosting
{
    [global::System.Reflection.Obfuscation(Exclude = true, ApplyToMembers=  true)]
    internal abstract class StrongNameApi
    {
        [global::System.Reflection.Obfuscation(Exclude = true)]
        public abstract StrongNameKeyInfo GetKeyInfo(StrongNameKeyPair keyPair);

        [global::System.Reflection.Obfuscation(Exclude = true)]
        public abstract byte[] Sign(string fileName, StrongNameKeyPair keyPair, StrongNameFlags flags);
    }
}
