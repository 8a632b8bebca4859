/*
 * Profile that maps long to DateTimeOffset and back through the Unix-seconds converter, as whole
 * type conversions with no member checks.
 */
using System;
using AutoMapper;

namespace MileZo.ModelMapper
{
    public class SystemProfile : Profile
    {
        public SystemProfile()
        {
            #region ==时间戳==

            CreateMap<long, DateTimeOffset>(MemberList.None)
                .ConvertUsing(new DateTimeOffsetToTimestampTypeConverter());

            CreateMap<DateTimeOffset, long>(MemberList.None)
                .ConvertUsing(new DateTimeOffsetToTimestampTypeConverter());
            #endregion
        }
    }
}
