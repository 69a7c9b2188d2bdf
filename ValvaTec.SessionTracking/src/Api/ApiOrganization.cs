namespace ValvaTec.SessionTracking.Api
{
    /// <summary>
    /// Id is nullable. Record equality compares Id, Uuid and Name.
    /// </summary>
    public sealed record ApiOrganization(int? Id, string Uuid, string Name);
}
