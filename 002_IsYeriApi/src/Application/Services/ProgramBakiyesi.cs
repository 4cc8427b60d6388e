using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.GelenBelge;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Program listesi/özeti bakiyesinden, henüz Logo'ya gönderilmemiş
/// taslak gelen fatura toplamlarının düşülmesi.
/// </summary>
public static class ProgramBakiyesi
{
    /// <summary>Taslak toplamları sorgusu için üst süre. Aşılırsa ya da sorgu
    /// başarısız olursa taslaksız bakiye dönülür.</summary>
    private static readonly TimeSpan TaslakButcesi = TimeSpan.FromSeconds(5);

    private static readonly IReadOnlyDictionary<string, decimal> TaslakYok =
        new Dictionary<string, decimal>(0);

    /// <summary>
    /// Cari bazında taslak gelen fatura toplamlarını getirir. Hata ya da zaman
    /// aşımında uyarı loglanır ve boş harita döner.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, decimal>> TaslakHaritasiAsync(
        IGelenBelgeService gelenBelgeService, ILogger logger)
    {
        try
        {
            // The five-second budget cancels only the query; the token source is disposed when the
            // block exits.
            using var butce = new CancellationTokenSource(TaslakButcesi);
            var sonuc = await gelenBelgeService.CariTaslakToplamlariAsync(null, butce.Token);
            return Harita(sonuc);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "Program bakiyesi: gelen taslak fatura düzeltmesi uygulanamadı — taslaksız bakiye dönüyor.");
            // Any failure, including a timeout, returns the shared empty map so that balances are
            // left unchanged.
            return TaslakYok;
        }
    }

    /// <summary>Taslak toplamlarını cari koduna göre (büyük/küçük harf duyarsız)
    /// gruplayıp toplar; cari kodu boş olanlar atlanır.</summary>
    public static IReadOnlyDictionary<string, decimal> Harita(CariTaslakToplamlariYaniti yanit) =>
        yanit.Toplamlar.Where(t => !string.IsNullOrWhiteSpace(t.CariKod))
                       .GroupBy(t => t.CariKod.Trim(), StringComparer.OrdinalIgnoreCase)
                       .ToDictionary(g => g.Key, g => g.Sum(t => t.Tutar), StringComparer.OrdinalIgnoreCase);

    public static decimal TaslakDus(decimal bakiye, string? cariKod, string? srmrkKodu,
                                    IReadOnlyDictionary<string, decimal> taslaklar)
    {
        // GR belgeleri için taslak düşümü yapılmaz.
        if (taslaklar.Count == 0 || MusteriGrCiftleri.GrBelgeMi(cariKod, srmrkKodu)) return bakiye;
        var anahtar = cariKod?.Trim();
        // Only a non-blank trimmed code with a matching draft total reduces the balance; the
        // result may go below zero.
        return anahtar is { Length: > 0 } && taslaklar.TryGetValue(anahtar, out var tutar)
            ? bakiye - tutar
            : bakiye;
    }
}
