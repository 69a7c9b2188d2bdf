namespace ValvaTec.SessionTracking.Api
{
    /// <summary>
    /// A backend object named by its numeric id or its uuid.
    /// </summary>
    public sealed record ApiIdentifiable(int? Id, string Uuid);
}
