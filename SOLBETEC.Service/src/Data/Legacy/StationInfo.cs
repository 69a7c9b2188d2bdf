/*
 * Legacy persisted record of a station ID, exposed through StationId for the station ID migration
 * interface.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using ValvaTec.Communication;
using ValvaTec.Communication.Data.Models;

namespace SOLBETEC.Service.Data.Legacy
{
    [ExcludeFromCodeCoverage]
    internal sealed class StationInfo : IMigratableStationId, IPersistable
    {
        public readonly string Id;

        public string StationId => Id;

        [JsonConstructor]
        public StationInfo(string id)
        {
            Id = id;
        }
    }
}
