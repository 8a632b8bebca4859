/*
 * Profile extensions that map one source type to several destination types in a single call, each
 * with its reverse map. The overloads for two to six destinations repeat the same steps: they
 * optionally set the profile's destination naming convention, then call CreateMap with
 * MemberList.None and ReverseMap for each pair.
 */
using AutoMapper;

namespace MileZo.ModelMapper
{
    public static class ModelMapperCreateMapExtensions
    {
        /// <summary>
        /// 双向mapper
        /// </summary>
        public static void CreateMap<TSource, TDest1, TDest2>(this Profile profile, INamingConvention destinationMemberNamingConvention = null)
        {
            // DestinationMemberNamingConvention is a setting of the whole profile, not of these
            // maps only. Passing null keeps whatever convention the profile already has.
            if (destinationMemberNamingConvention != null)
            {
                profile.DestinationMemberNamingConvention = destinationMemberNamingConvention;
            }
            // MemberList.None skips the check for unmapped members, so validation accepts partial
            // matches, and ReverseMap adds the map from TDest1 to TSource. No map between the
            // destination types is created, so TDest1 to TDest2 needs its own CreateMap.
            profile.CreateMap<TSource, TDest1>(MemberList.None).ReverseMap();
            profile.CreateMap<TSource, TDest2>(MemberList.None).ReverseMap();
        }
        /// <summary>
        /// 双向mapper
        /// </summary>
        public static void CreateMap<TSource, TDest1, TDest2, TDest3>(this Profile profile, INamingConvention destinationMemberNamingConvention = null)
        {
            if (destinationMemberNamingConvention != null)
            {
                profile.DestinationMemberNamingConvention = destinationMemberNamingConvention;
            }
            // Example: CreateMap<Order, OrderDto, OrderVm, OrderRow>() yields six maps, Order to
            // and from each of the three destinations.
            profile.CreateMap<TSource, TDest1>(MemberList.None).ReverseMap();
            profile.CreateMap<TSource, TDest2>(MemberList.None).ReverseMap();
            profile.CreateMap<TSource, TDest3>(MemberList.None).ReverseMap();
        }
        /// <summary>
        /// 双向mapper
        /// </summary>
        public static void CreateMap<TSource, TDest1, TDest2, TDest3, TDest4>(this Profile profile, INamingConvention destinationMemberNamingConvention = null)
        {
            if (destinationMemberNamingConvention != null)
            {
                profile.DestinationMemberNamingConvention = destinationMemberNamingConvention;
            }
            // Same steps extended to a fourth destination, for eight maps in all.
            profile.CreateMap<TSource, TDest1>(MemberList.None).ReverseMap();
            profile.CreateMap<TSource, TDest2>(MemberList.None).ReverseMap();
            profile.CreateMap<TSource, TDest3>(MemberList.None).ReverseMap();
            profile.CreateMap<TSource, TDest4>(MemberList.None).ReverseMap();
        }
        /// <summary>
        /// 双向mapper
        /// </summary>
        public static void CreateMap<TSource, TDest1, TDest2, TDest3, TDest4, TDest5>(this Profile profile, INamingConvention destinationMemberNamingConvention = null)
        {
            if (destinationMemberNamingConvention != null)
            {
                profile.DestinationMemberNamingConvention = destinationMemberNamingConvention;
            }
            profile.CreateMap<TSource, TDest1>(MemberList.None).ReverseMap();
            profile.CreateMap<TSource, TDest2>(MemberList.None).ReverseMap();
            profile.CreateMap<TSource, TDest3>(MemberList.None).ReverseMap();
            profile.CreateMap<TSource, TDest4>(MemberList.None).ReverseMap();
            profile.CreateMap<TSource, TDest5>(MemberList.None).ReverseMap();
        }
        /// <summary>
        /// 双向mapper
        /// </summary>
        public static void CreateMap<TSource, TDest1, TDest2, TDest3, TDest4, TDest5, TDest6>(this Profile profile, INamingConvention destinationMemberNamingConvention = null)
        {
            if (destinationMemberNamingConvention != null)
            {
                profile.DestinationMemberNamingConvention = destinationMemberNamingConvention;
            }
            // With six destinations, this overload registers twelve maps.
            profile.CreateMap<TSource, TDest1>(MemberList.None).ReverseMap();
            profile.CreateMap<TSource, TDest2>(MemberList.None).ReverseMap();
            profile.CreateMap<TSource, TDest3>(MemberList.None).ReverseMap();
            profile.CreateMap<TSource, TDest4>(MemberList.None).ReverseMap();
            profile.CreateMap<TSource, TDest5>(MemberList.None).ReverseMap();
            profile.CreateMap<TSource, TDest6>(MemberList.None).ReverseMap();
        }
    }
}
