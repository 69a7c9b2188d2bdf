/*
 * Persistable type exposing a non-null station id; it is the constraint on MigrateAsync's
 * TStationId.
 */
using JetBrains.Annotations;
using ValvaTec.Communication.Data.Models;

namespace ValvaTec.Communication
{
    [PublicAPI]
    public interface IMigratableStationId : IPersistable
    {
        [NotNull]
        string StationId { get; }
    }
}
