/*
 * Persistable type exposing a non-null token string; it is the constraint on MigrateAsync's
 * TToken.
 */
using JetBrains.Annotations;
using ValvaTec.Communication.Data.Models;

namespace ValvaTec.Communication
{
    [PublicAPI]
    public interface IMigratableAuthenticationToken : IPersistable
    {
        [NotNull]
        string Token { get; }
    }
}
