namespace ValvaTec.SessionTracking.Api
{
    /// <summary>
    /// Running is the only member, so it is also the default value, 0.
    /// </summary>
    public enum ApiContentSessionState
    {
        Running,
    }
}
