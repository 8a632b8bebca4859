/*
 * Defines a constant logger category name for the work-context code.
 */
namespace MileZo.WorkContexts;

static class WorkContextConsts
{
    /// <summary>
    /// 日志类型名称
    /// </summary>
    public const string LoggerName = "MileZo.WorkContexts";
}
