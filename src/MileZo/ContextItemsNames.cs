/*
 * Constant keys whose values equal their own member names, TranceId and SpanId.
 */
namespace MileZo
{
    public static class ContextItemsNames
    {
        public const string TranceId = nameof(TranceId);
        public const string SpanId = nameof(SpanId);
    }
}
