/*
 * Request body that names a receipt by series and number, with the series defaulting to "MG".
 */
namespace IsYeriApi.Contracts.Pos;

public record MikroAktarildiIstekDto
{
  public string MakbuzSeri { get; init; } = "MG";
  public string MakbuzNo { get; init; } = string.Empty;
}
