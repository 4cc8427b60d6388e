using IsYeriApi.Application.Services;
using IsYeriApi.Contracts.Raporlar;

namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Temsilcilerin (plasiyer) satış analizi ve kâr/zarar raporları servisi.
/// </summary>
public interface IRaporService
{
    /// <summary>Satış analizi — ay × plasiyer kırılımı.</summary>
    Task<SatisAnalizi> GetSatisAnaliziAsync(SatisAnaliziSorgu sorgu, CancellationToken ct = default);

    /// <summary>Filtre dropdown'larını doldurmak için kapsamdaki plasiyerlerin listesi.</summary>
    Task<SatisAnaliziFiltreler> GetSatisAnaliziFiltreleriAsync(
        IReadOnlyList<string> kapsamPlasiyerleri, CancellationToken ct = default);

    /// <summary>
    /// Verilen dönemin aylık kâr/zarar raporu. Kırılımlı rapor için bkz.
    /// <see cref="GetKarZararKirilimAsync"/>.
    /// </summary>
    Task<KarZararRapor> GetKarZararAylikAsync(
        DateOnly baslangic, DateOnly bitis, CancellationToken ct = default);

    /// <summary>
    /// Verilen dönemin kırılımlı kâr/zarar raporu.
    /// Plasiyer ve cari kodu opsiyonel filtre; null/boş gelenler atlanır.
    /// </summary>
    Task<KarZararKirilim> GetKarZararKirilimAsync(
        DateOnly baslangic, DateOnly bitis,
        string? plasiyer, string? cari,
        CancellationToken ct = default);
}
