/*
 * Declares the installation status and error type enums for station content. The four two-word
 * statuses carry snake_case EnumMember values for serializers that honour them; the other statuses
 * and all error types carry none.
 */
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace ValvaTec.Communication.Data.Models
{
    [PublicAPI]
    public enum StationContentStatus : int
    {
        [EnumMember(Value = "install_pending")]
        InstallPending,
        Installing,
        Installed,
        [EnumMember(Value = "install_error")]
        InstallError,
        [EnumMember(Value = "uninstall_pending")]
        UninstallPending,
        Uninstalling,
        Uninstalled,
        [EnumMember(Value = "uninstall_error")]
        UninstallError,
        Updating
    }

    [PublicAPI]
    public enum StationContentErrorType : int
    {
        Disk,
        Corruption,
        Other
    }
}
