namespace ValvaTec.SessionTracking.Api
{
    /// <summary>
    /// Content is the only member, so it is also the default value, 0.
    /// </summary>
    public enum ApiContentType
    {
        Content,
    }
}
