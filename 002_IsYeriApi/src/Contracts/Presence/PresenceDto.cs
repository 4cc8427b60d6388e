/*
 * Immutable positional record pairing a user id, an online flag and a nullable timestamp.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
namespace IsYeriApi.Contracts.Presence;

public sealed record PresenceDto(
    int KullaniciId,
    bool Online,
    DateTime? SonGorulme);
