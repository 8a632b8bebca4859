/*
 * Registers the Unix-seconds converter in both directions, so long and DateTimeOffset values
 * convert wherever this profile is loaded.
 */
using AutoMapper;

namespace MileZo.AutoMappers;

public class SystemProfile : Profile
{
    public SystemProfile()
    {
        CreateMap<long, DateTimeOffset>().ConvertUsing(new DateTimeOffsetToTimestampTypeConverter());
        CreateMap<DateTimeOffset, long>().ConvertUsing(new DateTimeOffsetToTimestampTypeConverter());
    }
}
