/*
 * Copies a value according to a PropertiesAssignMode. Reference returns the same instance,
 * DeepClone uses FastCloner, and DeepCloneByJsonSerilize round-trips the value through
 * Newtonsoft.Json.
 */
using System;
using MileZo.WorkContexts.WorkContextProperties;

namespace MileZo.WorkContexts.Extensions
{
    internal static class DeepCloneExtensions
    {
        internal static T CloneByAssignMode<T>(this T source, PropertiesAssignMode assignMode)
        {
            switch (assignMode)
            {
                case PropertiesAssignMode.Reference:
                    {
                        return source;
                    }
                case PropertiesAssignMode.DeepClone:
                    {
                        return FastCloner.FastCloner.DeepClone(source);
                    }
                case PropertiesAssignMode.DeepCloneByJsonSerilize:
                    {
                        return DeepCloneByJsonSerialize(source);
                    }
                default:
                    // An enum value outside the three handled modes throws
                    // ArgumentOutOfRangeException rather than silently sharing the reference.
                    throw new ArgumentOutOfRangeException(nameof(assignMode), assignMode, null);
            }
        }

        internal static T DeepCloneByJsonSerialize<T>(T source)
        {
            if (source == null)
            {
                return default;
            }

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(source);
            // Deserializing to source.GetType() rather than to T means a derived object held
            // through a base-typed T comes back as the derived type; only members that Json.NET
            // serializes are carried over.
            return (T)Newtonsoft.Json.JsonConvert.DeserializeObject(json, source.GetType());
        }
    }
}
