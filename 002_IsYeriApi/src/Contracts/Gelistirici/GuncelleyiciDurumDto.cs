namespace IsYeriApi.Contracts.Gelistirici;

/// <summary>Güncelleyici görevinin durumu, son sonucu ve günlüğünün sonu.</summary>
public sealed class GuncelleyiciDurumDto
{
    public bool Var { get; init; }
    public string Durum { get; init; } = "";
    public string GorevAdi { get; init; } = "";
    public string ApiSurumu { get; init; } = "";
    public DateTimeOffset? SonKosu { get; init; }
    /// <summary>
    /// SonCikisKodu is nullable, so a missing exit code reads as null rather than being mistaken
    /// for exit code 0.
    /// </summary>
    public int? SonCikisKodu { get; init; }
    public DateTimeOffset? SiradakiKosu { get; init; }
    public GuncelleyiciSonSonucDto? SonSonuc { get; init; }
    /// <summary>
    /// This defaults to an empty list, so a missing log gives an empty array rather than null.
    /// </summary>
    public IReadOnlyList<string> GunlukSonu { get; init; } = [];
}
