/*
 * Serializable pair of culture name and LCID. Equality and hashing use both values. Equals accepts
 * any IWorkContextCultureInfo, so instances of different implementing classes with the same values
 * compare equal.
 */
using System;
using System.Globalization;

namespace MileZo.WorkContexts.WorkContextProperties
{
    [Serializable]
    public class WorkContextCultureInfo: IWorkContextCultureInfo, IEquatable<IWorkContextCultureInfo>
    {
        public WorkContextCultureInfo()
        {

        }

        public WorkContextCultureInfo(string name, int lcid)
        {
            Name = name;
            Lcid = lcid;
        }

        /// <summary>
        /// Copies only Name and LCID; no other CultureInfo settings are kept.
        /// </summary>
        public WorkContextCultureInfo(CultureInfo cultureInfo)
        {
            Name = cultureInfo.Name;
            Lcid = cultureInfo.LCID;
        }
        public string Name { get; set; }

        public int Lcid { get; set; }

        public bool Equals(IWorkContextCultureInfo other)
        {
            return Name == other.Name && Lcid == other.Lcid;
        }

        public override bool Equals(object obj)
        {
            if (obj is IWorkContextCultureInfo infoValue)
            {
                return Equals(infoValue);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Equal Name and Lcid give equal sums, which keeps hashing consistent with Equals; a
            // null Name contributes 0.
            return (Name?.GetHashCode() ?? 0) + Lcid.GetHashCode();
        }
    }
}
