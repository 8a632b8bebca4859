/*
 * Read-only views of a work context's identity, culture and time zone. Only the identity can
 * change, by copying another identity's values through SetFrom.
 */
namespace MileZo.WorkContexts
{
    public interface IIdentityInfo
    {
        string Type { get; }

        string Id { get; }

        string Name { get; }

        bool IsAuthenticated { get; }

        void SetFrom(IIdentityInfo identity);
    }

    public interface IWorkContextCultureInfo
    {
        string Name { get; }

        int Lcid { get; }
    }

    public interface IWorkContextTimeZoneInfo
    {
        string TimeZoneId { get; }

        string StandardName { get; }
    }
}
