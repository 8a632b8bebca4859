namespace MileZo
{
    /// <summary>
    /// Messages, type names and stack traces of an exception and all its inner exceptions, outer
    /// first.
    /// </summary>
    public static class ExceptionExtensions
    {
        public static string FullMessage(this Exception exception) => Join(exception, ex => ex.Message, " --> ");

        public static string FullExType(this Exception exception) => Join(exception, ex => ex.GetType().FullName, " --> ");

        public static string FullStacktrace(this Exception exception) => Join(exception, ex => ex.StackTrace, Environment.NewLine);

        private static string Join(Exception exception, Func<Exception, string> selector, string separator)
        {
            var parts = new List<string>();
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                parts.Add(selector(ex));
            }

            return string.Join(separator, parts);
        }
    }
}
