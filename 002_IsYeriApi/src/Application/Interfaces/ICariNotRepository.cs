namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Cakisma is a conflict with the stored note; the result's Mevcut then carries the current text.
/// </summary>
public enum CariNotYazDurumu { Kaydedildi, Silindi, DegisiklikYok, CariYok, Cakisma, TabloYok, YetkiYok }

public interface ICariNotRepository
{
    Task<CariNotYazSonuc> YazAsync(CariNotYazParam p, CancellationToken ct = default);

    /// <summary>
    /// adet caps how many of the latest records are returned.
    /// </summary>
    Task<IReadOnlyList<CariNotKayit>> SonKayitlarAsync(string cariKod, int adet, CancellationToken ct = default);
}
