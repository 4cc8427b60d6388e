/*
 * Immutable request record that carries a single long SonOkunanMesajId value.
 */
namespace IsYeriApi.Contracts.Messaging;

public sealed record OkunduIsaretleRequest(long SonOkunanMesajId);
