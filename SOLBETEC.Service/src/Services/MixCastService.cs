using System;
using System.Threading.Tasks;
using NLog;
using SOLBETEC.Service.Services.Interfaces;

namespace SOLBETEC.Service.Services
{
    /// <summary>
    /// Holds whether MixCast should treat a session as detected. The service creates one while it
    /// runs and sets it from the booking; disposing ends an active session.
    /// </summary>
    internal sealed class MixCastService : IMixCastService, IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private bool _isSessionActive;
        private bool _isDisposed;

        public bool IsSessionActive => _isSessionActive;

        public Task SetSessionActiveAsync(bool isActive)
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(MixCastService));

            if (_isSessionActive != isActive)
            {
                _isSessionActive = isActive;
                _logger.Info("MixCast session is now {state}.", isActive ? "active" : "inactive");
            }

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;

            if (_isSessionActive)
                SetSessionActiveAsync(false);
            _isDisposed = true;
        }
    }
}
