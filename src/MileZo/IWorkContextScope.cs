/*
 * A disposable scope that exposes the work context it holds.
 */
using System;

namespace MileZo
{
    public interface IWorkContextScope : IDisposable
    {
        IWorkContextCore WorkContext { get; }
    }
}
