/*
 * Strips Nullable<T> from a type: a closed nullable such as int? yields int through
 * NullableConverter, while a non-nullable type such as string is returned unchanged.
 */
using System;
using System.ComponentModel;

namespace MileZo
{
    public class TypeUtil
    {
        public static Type GetUnNullableType(Type conversionType)
        {
            if (conversionType.IsGenericType && conversionType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                NullableConverter nullableConverter = new NullableConverter(conversionType);
                conversionType = nullableConverter.UnderlyingType;
            }

            return conversionType;
        }
    }
}
