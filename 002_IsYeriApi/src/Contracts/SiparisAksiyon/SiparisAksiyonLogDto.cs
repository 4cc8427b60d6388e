/*
 * Immutable record with init-only properties holding one logged action entry: id, time, user,
 * action text and target row key, plus optional previous values and display names.
 */
namespace IsYeriApi.Contracts.SiparisAksiyon;

public record SiparisAksiyonLogDto
{
    public long LogId { get; init; }
    public DateTime OlusturmaT { get; init; }
    public int KullaniciId { get; init; }
    public string KullaniciAdi { get; init; } = "";
    public string Aksiyon { get; init; } = "";
    public string SipSeri { get; init; } = "";
    public int SipSira { get; init; }
    public int SipSatirNo { get; init; }
    /// <summary>
    /// From here on every field is nullable, so it can be left unset, while the strings above
    /// default to empty.
    /// </summary>
    public int? OncekiOnayci { get; init; }
    public bool? OncekiKapatFl { get; init; }
    public string? StokKodu { get; init; }
    public string? StokIsim { get; init; }
    public string? CariKodu { get; init; }
    public string? CariUnvan { get; init; }
    public string? OncekiOnayciAdi { get; init; }
}
