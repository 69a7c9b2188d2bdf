using JetBrains.Annotations;

namespace ValvaTec.Communication.GraphQl.Mutations
{
    /// <summary>
    /// The StationInput of a new station.
    /// </summary>
    internal sealed class CreateStationMutation<T>
    {
        [CanBeNull]
        public T Name { get; }

        public CreateStationMutation([CanBeNull] T name)
        {
            Name = name;
        }
    }
}
