/*
 * Gets, sets and disposes the current work context and exposes accessor and holder identifiers. A
 * typed overload returns the context as a chosen IWorkContextCore type. SetContext can force a new
 * holder, and disposal clears the holder by default.
 */
using MileZo.WorkContexts;

namespace MileZo
{
    public interface IWorkContextAccessor
    {
        /// <summary>
        /// AccessorId
        /// </summary>
        string AccessorId { get; }

        string HolderId { get; }

        IWorkContextCore GetCurrentWorkContext();

        TWorkContext GetCurrentWorkContext<TWorkContext>() where TWorkContext : IWorkContextCore;

        /// <summary>
        /// 设置 工作上下文
        /// </summary>
        /// <param name="value"></param>
        /// <param name="isForceRenewHolder"></param>
        void SetContext(IWorkContextCore value, bool isForceRenewHolder = false);

        void DisposeCurrentWorkContext(bool clearHolder = true);
    }
}
