/*
 * Switches between stream and in-memory Pki calls; by default signing, verifying and encryption
 * use streams, and decryption uses memory.
 */
namespace CYRIBEX.Crypto
{
    public sealed class ElroroOptions
    {
        public bool UseSignStream { get; set; }
        public bool UseVerifyStream { get; set; }
        public bool UseEncryptStream { get; set; }
        public bool UseDecryptStream { get; set; }

        public ElroroOptions()
        {
            UseSignStream = true;
            UseVerifyStream = true;
            UseEncryptStream = true;
        }

        public static ElroroOptions Default { get; } = new ElroroOptions();
    }
}
