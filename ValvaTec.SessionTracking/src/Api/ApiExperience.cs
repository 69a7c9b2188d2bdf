namespace ValvaTec.SessionTracking.Api
{
    /// <summary>
    /// Id is nullable. Record equality compares Id and Uuid by value.
    /// </summary>
    public sealed record ApiExperience(int? Id, string Uuid);
}
