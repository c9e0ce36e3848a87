using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Informations about a given combination of pubic key length and actual kind of key (private or public),
    /// for a given hashing algorithm.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal struct StrongNameKeyInfo
    {
        private readonly int signatureSize;
        private readonly bool hasPrivateKey;

        public StrongNameKeyInfo(int signatureSize, bool hasPrivateKey)
        {
            this.signatureSize = signatureSize;
            this.hasPrivateKey = hasPrivateKey;
        }

        /// <summary>
        /// Gets the length of signatures for this type of key.
        /// </summary>
        public int SignatureSize
        {
            get { return this.signatureSize; }
        }

        /// <summary>
        /// Gets a bool indicating if strong name signing is possible with the given key, independent 
        /// of other <see cref="AssemblyFlags"/>.
        /// </summary>
        public bool HasPrivateKey
        {
            get { return this.hasPrivateKey; }
        }


        /// <summary>
        /// Returns a <see cref="String"/> that represents the current <see cref="Object"/>.
        /// </summary>
        /// <returns>A <see cref="String"/> that represents the current <see cref="Object"/>.</returns>
        public override string ToString()
        {
            return string.Format("{{StrongKeyInfo SignatureSize={0}, HasPrivateKey={1}}}", this.SignatureSize, this.HasPrivateKey);
        }
    }

    /// <summary>
    /// Wraps a strong-name key stored in a file, in a key container, or provided as a byte array.
    /// </summary>
    [Obfuscation(Exclude = true)]
    internal class StrongNameKey
    {
        private byte[] bytes;
        private string fileName;
        private string containerName;
        
        private StrongNameKey()
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="StrongNameKey"/> associated with the public key contained by the given an file name. 
        /// </summary>
        /// <param name="file">File with the strong name key.</param>
        /// <returns>A new instance of <see cref="StrongNameKey"/>.</returns>
        public static StrongNameKey FromFile(string file)
        {
            if (file == null)
                return null;

            StrongNameKey key = new StrongNameKey();
            key.fileName = file;
            return key;
        }

        /// <summary>
        /// Gets the name of the key file, or <c>null</c>.
        /// </summary>
        public string FileName
        {
            get { return this.fileName; }
        }

        /// <summary>
        /// Creates a new instance of <see cref="StrongNameKey"/> associated with the key private in a container. 
        /// </summary>
        /// <returns>A new instance of <see cref="StrongNameKey"/>.</returns>
        public static StrongNameKey FromContainer(string container)
        {
            if (container == null)
                return null;

            StrongNameKey key = new StrongNameKey();
            key.containerName = container;
            return key;
        }

        /// <summary>
        /// Gets the name of the key container, or <c>null</c>.
        /// </summary>
        public string ContainerName
        {
            get { return this.containerName; }
        }


        /// <summary>
        /// Gets a <see cref="StrongNameKey"/> associated with the public key contained by a given byte array. 
        /// </summary>
        /// <param name="publicKey">Byte array with the strong name key.</param>
        /// <returns>A <see cref="StrongNameKey"/> corresponding to the <paramref name="publicKey"/>. If the argument is <c>null</c>, return can also be <c>null</c>.</returns>
        public static StrongNameKey FromBytes(byte[] publicKey)
        {
            if (publicKey == null)
                return null;

            StrongNameKey key = new StrongNameKey();
            key.bytes = publicKey;
            return key;
        }

        /// <summary>
        /// Gets a byte array with the public part of the key.
        /// </summary>
        public byte[] Bytes
        {
            get 
            {
                if (this.bytes != null)
                    return this.bytes;

                if (this.fileName != null) 
                    return this.bytes = File.ReadAllBytes(this.fileName);

                return null;
            }
        }

        /// <summary>
        /// Returns a <see cref="String"/> that represents the current <see cref="Object"/>.
        /// </summary>
        /// <returns>A <see cref="String"/> that represents the current <see cref="Object"/>.</returns>
        public override string ToString()
        {
            if (this.bytes != null)
                return "{StrongNameKey Bytes=[], File=" + this.fileName + "}";
            else if (this.fileName != null)
                return "{StrongNameKey File=" + this.fileName + "}";
            else if (this.containerName != null)
                return "{StrongNameKey Container=" + this.containerName + "}";

            return "{StrongNameKey (Invalid)}";
        }
    }
}
