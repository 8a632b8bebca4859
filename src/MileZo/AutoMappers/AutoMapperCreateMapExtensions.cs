/*
 * Registers one source type against two to six destination types on an AutoMapper profile in a
 * single call, with each pair mapped in both directions. Every overload first sets the profile's
 * destination naming convention if one is given, then creates the maps in type-argument order. The
 * overloads differ only in how many destination types they take.
 */
using AutoMapper;

namespace MileZo.AutoMappers;

public static class AutoMapperCreateMapExtensions
{
    /// <summary>
    /// A null convention keeps whatever the profile already has. A non-null one is assigned to the
    /// profile itself, so it also governs the profile's other maps, not only the ones made here.
    /// </summary>
    public static void CreateMap<TSource, TDest1, TDest2>(this Profile profile, INamingConvention? destinationMemberNamingConvention = default)
    {
        if (destinationMemberNamingConvention != null)
        {
            profile.DestinationMemberNamingConvention = destinationMemberNamingConvention;
        }

        // ReverseMap also adds the TDest1-to-TSource map, so each line yields two maps and two
        // destinations give four maps in all.
        profile.CreateMap<TSource, TDest1>().ReverseMap();
        profile.CreateMap<TSource, TDest2>().ReverseMap();
    }

    public static void CreateMap<TSource, TDest1, TDest2, TDest3>(this Profile profile, INamingConvention? destinationMemberNamingConvention = default)
    {
        if (destinationMemberNamingConvention != null)
        {
            profile.DestinationMemberNamingConvention = destinationMemberNamingConvention;
        }

        profile.CreateMap<TSource, TDest1>().ReverseMap();
        profile.CreateMap<TSource, TDest2>().ReverseMap();
        profile.CreateMap<TSource, TDest3>().ReverseMap();
    }

    public static void CreateMap<TSource, TDest1, TDest2, TDest3, TDest4>(this Profile profile, INamingConvention? destinationMemberNamingConvention = default)
    {
        if (destinationMemberNamingConvention != null)
        {
            profile.DestinationMemberNamingConvention = destinationMemberNamingConvention;
        }

        profile.CreateMap<TSource, TDest1>().ReverseMap();
        profile.CreateMap<TSource, TDest2>().ReverseMap();
        profile.CreateMap<TSource, TDest3>().ReverseMap();
        profile.CreateMap<TSource, TDest4>().ReverseMap();
    }

    public static void CreateMap<TSource, TDest1, TDest2, TDest3, TDest4, TDest5>(this Profile profile, INamingConvention? destinationMemberNamingConvention = default)
    {
        if (destinationMemberNamingConvention != null)
        {
            profile.DestinationMemberNamingConvention = destinationMemberNamingConvention;
        }

        profile.CreateMap<TSource, TDest1>().ReverseMap();
        profile.CreateMap<TSource, TDest2>().ReverseMap();
        profile.CreateMap<TSource, TDest3>().ReverseMap();
        profile.CreateMap<TSource, TDest4>().ReverseMap();
        profile.CreateMap<TSource, TDest5>().ReverseMap();
    }

    /// <summary>
    /// The same steps with six destinations produce twelve maps. Passing a convention here
    /// overwrites one set by an earlier call on the same profile.
    /// </summary>
    public static void CreateMap<TSource, TDest1, TDest2, TDest3, TDest4, TDest5, TDest6>(this Profile profile, INamingConvention? destinationMemberNamingConvention = default)
    {
        if (destinationMemberNamingConvention != null)
        {
            profile.DestinationMemberNamingConvention = destinationMemberNamingConvention;
        }

        profile.CreateMap<TSource, TDest1>().ReverseMap();
        profile.CreateMap<TSource, TDest2>().ReverseMap();
        profile.CreateMap<TSource, TDest3>().ReverseMap();
        profile.CreateMap<TSource, TDest4>().ReverseMap();
        profile.CreateMap<TSource, TDest5>().ReverseMap();
        profile.CreateMap<TSource, TDest6>().ReverseMap();
    }
}
