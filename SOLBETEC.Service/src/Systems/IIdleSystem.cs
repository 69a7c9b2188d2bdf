/*
 * Forces the idle state on or off, asynchronously.
 */
using System.Threading.Tasks;

namespace SOLBETEC.Service.Systems
{
    internal interface IIdleSystem
    {
        Task ForceSetAsync(bool state);
    }
}
