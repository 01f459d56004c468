/*
 * Implements ICspFactory by building an ElroroCryptoProvider that owns and disposes its own Pki.
 */
using CYRIBEX.Crypto.Elroro;


namespace CYRIBEX.Crypto
{
    public class ElroroCspFactory : ICspFactory
    {
        public ICryptoProvider Create(PkiType type, string profile, PkiInitializeFlags flags)
        {
            return new ElroroCryptoProvider(type, profile, flags);
        }
    }
}
