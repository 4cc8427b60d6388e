/*
 * Immutable records carrying the data to create a conversation from a type, name and user ids, and
 * to change its status.
 */
using System.Collections.Generic;

namespace IsYeriApi.Contracts.Messaging
{
    public sealed record KonusmaOlusturRequest(
        string Tip,
        string Ad,
        IReadOnlyList<int> KullaniciIdleri);

    public sealed record KonusmaOlusturResponse(long KonusmaId);

    public sealed record KonusmaDurumGuncelleRequest(string Durum);
}
