using JetBrains.Annotations;

namespace ValvaTec.Communication.GraphQl.Mutations
{
    /// <summary>
    /// The StationInput naming the station to delete.
    /// </summary>
    internal sealed class DeleteStationMutation<T>
    {
        [NotNull]
        public T Id { get; }

        public DeleteStationMutation([NotNull] T id)
        {
            Id = id;
        }
    }
}
