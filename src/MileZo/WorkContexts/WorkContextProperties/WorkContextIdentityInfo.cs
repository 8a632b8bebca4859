/*
 * Serializable snapshot of an identity: type, id, name and authentication flag. Equality compares
 * all four, so it can match any IIdentityInfo implementation. SetFrom copies all four values from
 * another identity.
 */
using System;

namespace MileZo.WorkContexts.WorkContextProperties
{
    [Serializable]
    public class WorkContextIdentityInfo : IIdentityInfo, IEquatable<IIdentityInfo>
    {
        public bool Equals(IIdentityInfo other)
        {
            return Type == other.Type
                && Id == other.Id
                && Name == other.Name
                && IsAuthenticated == other.IsAuthenticated;
        }

        public override bool Equals(object obj)
        {
            if (obj is IIdentityInfo info)
            {
                return Equals(info);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Sums the four hashes, so it agrees with Equals; the string.Empty defaults let a
            // freshly created instance be hashed.
            return Type.GetHashCode() + Id.GetHashCode() + Name.GetHashCode() + IsAuthenticated.GetHashCode();
        }

        /// <summary>
        /// After this call, Equals against the source identity returns true, since every compared
        /// value is copied.
        /// </summary>
        public void SetFrom(IIdentityInfo identity)
        {
            Type = identity.Type;
            Id = identity.Id;
            Name = identity.Name;
            IsAuthenticated = identity.IsAuthenticated;
        }

        public string Type { get; set; } = string.Empty;

        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public bool IsAuthenticated { get; set; }
    }
}
