/*
 * Client names; Default is the factory's unnamed client name.
 */
using Microsoft.Extensions.Options;

namespace MileZo.HttpClients;

public static class NamedHttpClients
{
    public const string WithCookie = "WithCookie";
    public static string Default = Options.DefaultName;
}
