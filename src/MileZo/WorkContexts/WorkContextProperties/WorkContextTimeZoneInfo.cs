/*
 * Serializable description of a time zone by id and standard name. Equality looks only at
 * TimeZoneId, so two instances that differ only in StandardName are equal. Equals accepts any
 * IWorkContextTimeZoneInfo implementation.
 */
using System;

namespace MileZo.WorkContexts.WorkContextProperties
{
    [Serializable]
    public class WorkContextTimeZoneInfo:IWorkContextTimeZoneInfo, IEquatable<IWorkContextTimeZoneInfo>
    {
        public WorkContextTimeZoneInfo()
        {

        }

        public WorkContextTimeZoneInfo(string timeZoneId,string standardName)
        {
            TimeZoneId = timeZoneId;
            StandardName = standardName;
        }

        /// <summary>
        /// Copies the Id and StandardName from the TimeZoneInfo.
        /// </summary>
        public WorkContextTimeZoneInfo(TimeZoneInfo timeZoneInfo)
        {
            TimeZoneId = timeZoneInfo.Id;
            StandardName = timeZoneInfo.StandardName;
        }


        public string TimeZoneId { get; set; }

        public string StandardName { get; set; }
        public bool Equals(IWorkContextTimeZoneInfo other)
        {
            // StandardName is left out, so only the id decides equality.
            return TimeZoneId == other.TimeZoneId;
        }

        public override bool Equals(object obj)
        {
            if (obj is IWorkContextTimeZoneInfo infoValue)
            {
                return Equals(infoValue);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Only TimeZoneId, the one property that Equals compares.
            return TimeZoneId?.GetHashCode() ?? 0;
        }
    }
}
