/*
 * Reads a registry value by key and name, with a default.
 */
namespace SOLBETEC.Service.Services.Interfaces
{
    internal interface IRegistryService
    {
        string GetValue(string keyName, string valueName, object defaultValue);
    }
}
