/*
 * Disposable cache entry pairing a crypto provider with its id, last access time, PKI type,
 * profile and initialization flags.
 */
using System;
using CYRIBEX.Crypto.Elroro;

namespace CYRIBEX.Crypto
{
	public interface ICspCacheItem: IDisposable
	{
		string Id { get; }
		DateTime LastAccess { get; }
		PkiType Type { get; }
		string Profile { get; }
		PkiInitializeFlags Flags { get; }
		ICryptoProvider Csp { get; }
	}
}
