/*
 * Immutable request record; KullaniciIdleri and Roller are optional and default to null when
 * omitted.
 */
namespace IsYeriApi.Contracts.Messaging;

public sealed record DuyuruGonderRequest(
    string Baslik,
    string Icerik,
    IReadOnlyList<int>? KullaniciIdleri = null,
    IReadOnlyList<string>? Roller = null);
