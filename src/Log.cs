/*
 * Shared NLog logger named CRYPTO for this library's debug messages.
 */
using NLog;

namespace CYRIBEX.Crypto
{
    internal static class Log
    {
        public static readonly Logger Crypto = LogManager.GetLogger("CRYPTO");
    }
}
