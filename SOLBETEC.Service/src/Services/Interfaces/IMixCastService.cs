using System.Threading.Tasks;

namespace SOLBETEC.Service.Services.Interfaces
{
    internal interface IMixCastService
    {
        /// <summary>
        /// Triggers MixCast to consider the given session state as "detected" or not.
        /// </summary>
        /// <param name="isActive">
        /// Whether or not to consider the session to be active.
        /// </param>
        Task SetSessionActiveAsync(bool isActive);
    }
}
