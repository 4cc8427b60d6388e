/*
 * Records for reading and updating installment settings: KomisyonDahilAyarlarDto holds MaxTaksit,
 * the rate and Global lists, and the Kullanicilar and Cariler scope entries, while
 * KomisyonDahilUpsertDto targets one scope by type and value.
 */
namespace IsYeriApi.Contracts.Pos;

public record KomisyonDahilScopeAyarDto
{
  public string Deger { get; init; } = "";
  public string Ad { get; init; } = "";
  public IReadOnlyList<int> Taksitler { get; init; } = Array.Empty<int>();
  public bool Configured { get; init; }
}

public record KomisyonDahilAyarlarDto
{
  public int MaxTaksit { get; init; }
  public IReadOnlyList<decimal> TaksitOranlari { get; init; } = Array.Empty<decimal>();
  public IReadOnlyList<int> Global { get; init; } = Array.Empty<int>();
  public IReadOnlyList<KomisyonDahilScopeAyarDto> Kullanicilar { get; init; } = Array.Empty<KomisyonDahilScopeAyarDto>();
  public IReadOnlyList<KomisyonDahilScopeAyarDto> Cariler { get; init; } = Array.Empty<KomisyonDahilScopeAyarDto>();
}

public record KomisyonDahilUpsertDto
{
  /// <summary>
  /// Defaults to "G" when a request omits the scope type.
  /// </summary>
  public string ScopeTip { get; init; } = "G";

  public string ScopeDeger { get; init; } = "";
  public IReadOnlyList<int> Taksitler { get; init; } = Array.Empty<int>();
  /// <summary>
  /// Defaults to true, so a request that omits it sends a configured entry.
  /// </summary>
  public bool Configured { get; init; } = true;
}
