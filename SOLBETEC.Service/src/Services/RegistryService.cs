using Microsoft.Win32;
using NLog;
using SOLBETEC.Service.Services.Interfaces;

namespace SOLBETEC.Service.Services
{
    internal sealed class RegistryService : IRegistryService
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The key name starts with its root, such as "HKEY_CURRENT_USER\Software\Valve\Steam".
        /// A missing key gives null, a missing value the default; an unreadable key is logged and
        /// gives the default too.
        /// </summary>
        public string GetValue(string keyName, string valueName, object defaultValue)
        {
            try
            {
                return Registry.GetValue(keyName, valueName, defaultValue)?.ToString();
            }
            catch (System.Exception exception)
            {
                _logger.Warn(exception, "Tried reading the registry value '{valueName}' of key '{keyName}'.", valueName, keyName);
                return defaultValue?.ToString();
            }
        }
    }
}
