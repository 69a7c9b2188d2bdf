/*
 * Hooks for an RPC server being attached or detached, both defaulting to an already completed task
 * so implementers override only what they need.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ValvaTec.Communication.DesktopLegacy.Rpc
{
    public interface IRpcClient
    {
        Task OnAttachedAsync(IRpcServer rpcServer, CancellationToken cancellationToken) => Task.CompletedTask;

        Task OnDetachedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
