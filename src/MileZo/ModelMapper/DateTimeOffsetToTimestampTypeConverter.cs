/*
 * Converts between DateTimeOffset and whole Unix seconds in both directions. The fraction of a
 * second is dropped, so 1.9 seconds past the epoch becomes 1, and values read back carry offset
 * zero.
 */
using System;
using AutoMapper;

namespace MileZo.ModelMapper
{
    public class DateTimeOffsetToTimestampTypeConverter : ITypeConverter<DateTimeOffset, long>,
                                      ITypeConverter<long, DateTimeOffset>
    {
        public long Convert(
            DateTimeOffset source, long destination, ResolutionContext context)
            => source.ToUnixTimeSeconds();

        public DateTimeOffset Convert(
            long source, DateTimeOffset destination, ResolutionContext context)
            => DateTimeOffset.FromUnixTimeSeconds(source);
    }
}
