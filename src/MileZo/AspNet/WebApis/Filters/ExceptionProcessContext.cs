/*
 * Mutable state that a handler fills and Process then reads.
 */
namespace MileZo.AspNet.WebApis.Filters;

public class ExceptionProcessContext
{
	public int? HttpStatusCode { get; set; }

	public Dictionary<string, object> Items { get; set; } = [];

	public bool IsOutputToLogger { get; set; } = true;
}
