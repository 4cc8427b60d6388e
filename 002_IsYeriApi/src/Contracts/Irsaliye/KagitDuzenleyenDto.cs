namespace IsYeriApi.Contracts.Irsaliye;

/// <summary>
/// Bir kagidin tek bir (RevizyonNo, Aksiyon) baglamindaki personeli + zaman damgasi.
/// Repeatable occurrence: ayni kagitta birden fazla islem olabilir, her biri ayri <see cref="KagitDuzenleyenDto"/>.
/// </summary>
public record KagitDuzenleyenDto
{
    /// <summary>Revizyon numarasi.</summary>
    public int RevizyonNo { get; init; }
    /// <summary>Yapilan islem.</summary>
    public string? Aksiyon { get; init; }
    /// <summary>
    /// Islemi yapan personel; Zaman ile kronolojik siralamanin anahtari, null zaman siralamada
    /// ayrica ele alinmali.
    /// </summary>
    public string? KullaniciAdi { get; init; }
    public DateTime? Zaman { get; init; }
}
