/*
 * Declares one asynchronous check that yields update information.
 */
using System.Threading.Tasks;

namespace BatchLayoutGeneratorPro.Abstractions
{
    public interface IUpdateChecker
    {
        Task<UpdateInfo> CheckAsync();
    }
}
