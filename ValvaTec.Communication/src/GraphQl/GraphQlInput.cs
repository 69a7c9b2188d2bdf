using JetBrains.Annotations;

namespace ValvaTec.Communication.GraphQl
{
    /// <summary>
    /// Variables of a mutation declared as "station:StationInput"; the property name is the
    /// variable's name.
    /// </summary>
    internal sealed class GraphQlInput<T>
    {
        [NotNull]
        // ReSharper disable once InconsistentNaming
        public T station { get; }

        public GraphQlInput([NotNull] T input)
        {
            station = input;
        }
    }
}
