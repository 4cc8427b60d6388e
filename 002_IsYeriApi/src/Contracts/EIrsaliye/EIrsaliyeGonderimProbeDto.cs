namespace IsYeriApi.Contracts.EIrsaliye;

// e-İrsaliye toplu probe için küçük DTO.
//
// `EIrsaliyeGonderimProbeDto` tek bir gönderimin log/özet satırı; satır için
// Once/Sonra snapshot taşır.

/// <summary>
/// Tek bir aday gönderiminin özeti.
/// </summary>
public sealed record EIrsaliyeGonderimProbeDto
{
    /// <summary>
    /// Seri and Sira together identify the note whose before and after states this row compares.
    /// </summary>
    public required string Seri { get; init; }
    public required int Sira { get; init; }

    /// <summary>
    /// Always set, unlike Sonra, so a row still has a baseline when sending fails before a second
    /// snapshot exists.
    /// </summary>
    public required EIrsaliyeDurumDto Once { get; init; }
    /// <summary>
    /// Gönderim sonrası snapshot (yoksa null).
    /// </summary>
    public EIrsaliyeDurumDto? Sonra { get; init; }

    /// <summary>
    /// Gönderilen gövdenin özeti.
    /// </summary>
    public required string GonderilenGovde { get; init; }
    public string? HamYanit { get; init; }
    /// <summary>
    /// Null when no HTTP response arrived, for example when the request threw.
    /// </summary>
    public int? HttpKod { get; init; }
    public long SureMs { get; init; }
    /// <summary>
    /// Reports only what Mikro's reply claimed; compare Once and Sonra to see whether the status
    /// really changed.
    /// </summary>
    public bool MikroBasariliDedi { get; init; }

    /// <summary>
    /// Gönderim sırasında oluşan hata mesajı (varsa).
    /// </summary>
    public string? HataMesaji { get; init; }

    /// <summary>
    /// Bu satır için önce vs sonra farkı.
    /// </summary>
    public required IReadOnlyList<string> Degisenler { get; init; }

    /// <summary>Operatör okunabilir Türkçe özet.</summary>
    public required string Yorum { get; init; }
}
