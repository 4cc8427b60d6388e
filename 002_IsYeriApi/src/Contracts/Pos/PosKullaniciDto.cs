/*
 * Record describing a user by id, name, role and an optional TemsilciKodu.
 */
namespace IsYeriApi.Contracts.Pos;

public record PosKullaniciDto
{
  public int Id { get; init; }
  public string Ad { get; init; } = "";
  public string Rol { get; init; } = "";
  public string? TemsilciKodu { get; init; }
}
