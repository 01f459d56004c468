/*
 * Result of building a package: the files, the package bytes, and a per-file signature lookup
 * backed by the dictionary passed in.
 */
using System.Collections.Generic;

namespace CYRIBEX.Crypto
{
    internal sealed class ElroroCryFile : ICryFile
    {
        private readonly Dictionary<ICryPackageFile, byte[]> _signatures;

        public ElroroCryFile(ICryPackageFile[] files, byte[] content, Dictionary<ICryPackageFile, byte[]> signatures)
        {
            Files = files;
            Content = content;
            _signatures = signatures;
        }

        public ICryPackageFile[] Files { get; }
        public byte[] Content { get; }

        public byte[] GetSignatureForFile(ICryPackageFile file)
        {
            byte[] signature;
            // Returns null for files not in the dictionary; CryPackageFile keys match only by
            // reference, since that class doesn't override Equals.
            return _signatures.TryGetValue(file, out signature) ? signature : null;
        }
    }
}
