/*
 * Converts between DateTimeOffset and whole Unix seconds. Sub-second precision is dropped, and
 * converting back yields a zero-offset UTC value.
 */
using AutoMapper;

namespace MileZo.AutoMappers;

public class DateTimeOffsetToTimestampTypeConverter : ITypeConverter<DateTimeOffset, long>, ITypeConverter<long, DateTimeOffset>
{
    public long Convert(DateTimeOffset source, long destination, ResolutionContext context)
    {
        return source.ToUnixTimeSeconds();
    }

    public DateTimeOffset Convert(long source, DateTimeOffset destination, ResolutionContext context)
    {
        return DateTimeOffset.FromUnixTimeSeconds(source);
    }
}
