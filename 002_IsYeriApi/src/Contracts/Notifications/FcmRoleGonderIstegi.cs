/*
 * Immutable positional record that bundles a Kod, an ApiAnahtari and an FcmRoleMesaj.
 */
using System.Text.Json.Serialization;

namespace IsYeriApi.Contracts.Notifications;

public sealed record FcmRoleGonderIstegi(string Kod, string ApiAnahtari, FcmRoleMesaj Mesaj);
