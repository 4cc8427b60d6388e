/*
 * Immutable response pairing a read-only list of MesajDto items with a DahaVarMi flag.
 */
namespace IsYeriApi.Contracts.Messaging;

public sealed record MesajListResponse(IReadOnlyList<MesajDto> Mesajlar, bool DahaVarMi);
