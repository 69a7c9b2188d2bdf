/*
 * A named component that wires itself to other systems, starting and stopping asynchronously.
 */
using System.Threading.Tasks;

namespace SOLBETEC.Service.Systems
{
    internal interface ISystem
    {
        string Name { get; }

        void SetUpConnectionsToOtherSystems();

        Task StartAsync();

        Task StopAsync();
    }
}
