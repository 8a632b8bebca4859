/*
 * An asynchronous task with a single ExecuteAsync method, which also implements IScoped.
 */
using System.Threading.Tasks;

namespace MileZo
{
    public interface IStartupTask : IScoped
    {
        Task ExecuteAsync();
    }
}
