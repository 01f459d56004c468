/*
 * Creates a crypto provider for a given PKI type, profile and initialization flags.
 */
using CYRIBEX.Crypto.Elroro;

namespace CYRIBEX.Crypto
{
	public interface ICspFactory
	{
		ICryptoProvider Create(PkiType type, string profile, PkiInitializeFlags flags);
	}
}
