/*
 * Value key for PkiCache: two keys are equal when type, profile and flags all match, so a
 * dictionary lookup finds the Pki created for the same arguments.
 */
using System;
using CYRIBEX.Crypto.Elroro;

namespace CYRIBEX.Crypto
{
    internal sealed class PkiCacheKey : IEquatable<PkiCacheKey>
    {
        private readonly Elroro.PkiType type;
        private readonly string profile;
        private readonly Elroro.PkiInitializeFlags flags;

        public PkiCacheKey(Elroro.PkiType type, string profile, Elroro.PkiInitializeFlags flags)
        {
            this.type = type;
            this.profile = profile;
            this.flags = flags;
        }

        public bool Equals(PkiCacheKey other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Profile comparison is ordinal and case-sensitive, and two null profiles are equal,
            // so "Main" and "main" give different keys.
            return type == other.type && string.Equals(profile, other.profile) && flags == other.flags;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, null)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj is PkiCacheKey && Equals((PkiCacheKey) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Fields are mixed with the multiplier 397 in unchecked arithmetic, so overflow
                // wraps instead of throwing; a null profile contributes 0.
                var hashCode = (int) type;
                hashCode = (hashCode*397) ^ (profile != null ? profile.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (int) flags;
                return hashCode;
            }
        }

        public static bool operator ==(PkiCacheKey left, PkiCacheKey right)
        {
            // The static object.Equals returns true for two nulls, false for one null, and
            // otherwise calls the override above.
            return Equals(left, right);
        }

        public static bool operator !=(PkiCacheKey left, PkiCacheKey right)
        {
            return !Equals(left, right);
        }
    }
}
