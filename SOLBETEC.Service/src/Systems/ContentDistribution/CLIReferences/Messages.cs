namespace SOLBETEC.Service.Systems.ContentDistribution
{
    /// <summary>
    /// The level of a "Log" call from the content CLI. Sent as "debug", "info", "warning" or
    /// "error".
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// The answer to "Install.Locations.Scan.ConfirmImport": whether the found items are
    /// imported.
    /// </summary>
    public class LocationsScanConfirmImportResult
    {
        public bool confirm;
    }

    public sealed class RequestCaptchaResult
    {
        public string recaptchaResponse;
    }

    public sealed class RequestTOTPResult
    {
        public string code;
    }
}
