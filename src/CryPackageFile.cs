/*
 * Holds a package file's name, content bytes and signature bytes, set once by the constructor and
 * exposed through read-only properties.
 */
namespace CYRIBEX.Crypto
{
    public sealed class CryPackageFile : ICryPackageFile
    {
        public CryPackageFile(string name, byte[] content, byte[] signature)
        {
            Name = name;
            Content = content;
            Signature = signature;
        }

        public string Name { get; }
        public byte[] Content { get; }
        public byte[] Signature { get; }
    }
}
