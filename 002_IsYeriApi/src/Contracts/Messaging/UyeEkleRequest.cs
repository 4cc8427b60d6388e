/*
 * Immutable request record carrying a read-only KullaniciIdleri list, declared non-nullable,
 * unlike the duyuru request's optional lists.
 */
namespace IsYeriApi.Contracts.Messaging;

public sealed record UyeEkleRequest(IReadOnlyList<int> KullaniciIdleri);
