namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Cakisma is a conflict with the stored note; the Server fields of the result then carry the
/// current values.
/// </summary>
public enum CariNotYazDurumu { Kaydedildi, Silindi, DegisiklikYok, CariYok, Cakisma, TabloYok, YetkiYok }

/// <summary>
/// All fields except Durum are optional and are filled only for the states that need them.
/// </summary>
public sealed record CariNotYazSonuc(
    CariNotYazDurumu Durum,
    int? GuidAltSatirNo = null,
    int? ServerAltSatirNo = null,
    string? ServerNotu = null,
    int? ServerTeslimTarihi = null,
    string? ServerMuhatap = null,
    string? ServerTelefon = null);

public interface ICariNotRepository
{
    Task<CariNotYazSonuc> YazAsync(CariNotYazParam p, CancellationToken ct = default);

    /// <summary>
    /// adet caps how many of the latest records are returned.
    /// </summary>
    Task<IReadOnlyList<CariNotKayit>> SonKayitlarAsync(string cariKod, int adet, CancellationToken ct = default);
}
