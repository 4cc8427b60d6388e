/*
 * Refreshes an invoice's accounting slip through the repository after resolving a Mikro user
 * number, and limits how often the same document can be retried when the request comes from the
 * queue source. DeneAsync returns every outcome as a FisYenilemeSonucu and rethrows only the
 * cancellation of its own token. The retry timestamps are kept in a static dictionary, so all
 * instances in the process share them.
 */
using System.Collections.Concurrent;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>
/// <see cref="IFaturaFisYenileyici"/> için üretim uygulaması.
/// Hatayı yukarı fırlatmaz (iptal hariç); sonucu <see cref="FisYenilemeSonucu"/> olarak döner.
/// </summary>
public sealed class FaturaFisYenileyici(
        IFaturaFisRepository repo,
        IOptionsMonitor<MikroDamgaKurali> damga,
        ILogger<FaturaFisYenileyici> logger) : IFaturaFisYenileyici
{
    /// <summary>Kuyruk kaynağında aynı belge en çok bu aralıkta bir denenir.</summary>
    internal static TimeSpan KuyrukAraligi { get; set; } = TimeSpan.FromSeconds(45);

    private static readonly ConcurrentDictionary<string, DateTime> SonDeneme =
        new(StringComparer.Ordinal);

    public async Task<FisYenilemeSonucu> DeneAsync(string seri, int sira, string cariKod,
        DateTime? tarih, short mikroKullaniciNo, string kaynak, CancellationToken ct = default)
    {
        var no = $"{seri}-{sira}";
        try
        {
            var kural = damga.CurrentValue;
            // A user number of zero or less is passed on as null, which leaves the choice to the
            // stamp rule; a null result skips the write.
            var kullaniciNo = kural.KisiYoksaTeknoOtomasyonu(mikroKullaniciNo <= 0 ? null : mikroKullaniciNo);
            if (kullaniciNo is null)
                return new FisYenilemeSonucu(FisYenilemeDurumu.Atlandi,
                    no + ": Mikro kullanıcı eşlemesi yok — fiş yazılmadı.");

            // Only the exact source string "kuyruk" is limited; requests from any other source
            // always reach the repository.
            if (kaynak == "kuyruk" && !KuyrukSirasiGeldiMi(no))
                return new FisYenilemeSonucu(FisYenilemeDurumu.Atlandi,
                    no + ": az önce denendi (kuyruk sıklığı sınırı).");

            var sonuc = await repo.YenileAsync(new FisYenilemeIstegi(
                seri, sira, kullaniciNo.Value, kaynak, true,
                cariKod, tarih,
                false, false), ct);
            // A Hata result is logged as a warning, and other results that are not Yenilendi are
            // logged only at debug level.
            if (sonuc.Durum == FisYenilemeDurumu.Hata)
                logger.LogWarning("Fatura fişi yenilenemedi — {Mesaj}", sonuc.Mesaj);
            else if (sonuc.Durum != FisYenilemeDurumu.Yenilendi)
                logger.LogDebug("Fatura fişi: {Durum} — {Mesaj}", sonuc.Durum, sonuc.Mesaj);
            return sonuc;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // Uygulama/bağlantı iptali: çağıran tarafın bunu bilmesi lazım.
        }
        catch (Exception ex)
        {
            // Any other exception, including a cancellation not caused by ct, becomes a Hata
            // result that carries the exception's type name.
            logger.LogWarning(ex, "Fatura fişi yenilenemedi (beklenmeyen hata) — {No}, kaynak {Kaynak}",
                no, kaynak);
            return new FisYenilemeSonucu(FisYenilemeDurumu.Hata, no + ": fiş yenilenemedi (" + ex.GetType().Name + ").");
        }
    }

    private static bool KuyrukSirasiGeldiMi(string no)
    {
        var simdi = DateTime.UtcNow;
        // Above 5000 entries all timestamps are dropped, which lets every document through on its
        // next attempt.
        if (SonDeneme.Count > 5000)
            SonDeneme.Clear();
        if (SonDeneme.TryGetValue(no, out var son) && simdi - son < KuyrukAraligi)
            return false;
        // The timestamp is stored before the repository call, so a failed attempt also starts the
        // wait. With the 45-second interval, a document tried at 0s is refused at 30s and allowed
        // again at 50s, which stores a new timestamp.
        SonDeneme[no] = simdi;
        return true;
    }
}
