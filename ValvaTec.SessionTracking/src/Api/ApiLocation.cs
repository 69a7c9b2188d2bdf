namespace ValvaTec.SessionTracking.Api
{
    /// <summary>
    /// Id is nullable. Record equality compares Id, Uuid and Title.
    /// </summary>
    public sealed record ApiLocation(int? Id, string Uuid, string Title);
}
