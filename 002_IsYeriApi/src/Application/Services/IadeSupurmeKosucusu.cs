/*
 * Runs one sweep that finds return documents waiting to be priced, then prices and writes each of
 * them. KosAsync checks, in order, the sweeper switch, the module settings and the automatic
 * stamping rule, then takes a non-blocking lock so that overlapping calls get a skip result.
 * TurAsync opens its own scope, fetches the documents and prices each one with writing enabled. It
 * then sums the per-document counts into one result.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Irsaliye;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>
/// İade süpürme turu: fiyatlanmayı bekleyen iade belgelerini bulur ve her birini fiyatlayıp yazar.
/// Aynı anda yalnız bir tur koşar.
/// </summary>
public sealed class IadeSupurmeKosucusu
{
    private readonly IServiceProvider _services;
    private readonly IOptions<IadeFiyatlamaOptions> _ayar;
    private readonly IOptions<ModulOptions> _moduller;
    private readonly IOptionsMonitor<MikroDamgaKurali> _damga;
    private readonly ILogger<IadeSupurmeKosucusu> _logger;
    /// <summary>
    /// A single-slot semaphore that lets at most one sweep run at a time on this instance.
    /// </summary>
    private readonly SemaphoreSlim _kilit = new(1, 1);

    public IadeSupurmeKosucusu(
        IServiceProvider services,
        IOptions<IadeFiyatlamaOptions> ayar,
        IOptions<ModulOptions> moduller,
        IOptionsMonitor<MikroDamgaKurali> damga,
        ILogger<IadeSupurmeKosucusu> logger)
    {
        _services = services;
        _ayar = ayar;
        _moduller = moduller;
        _damga = damga;
        _logger = logger;
    }

    /// <summary>Süpürücü, modül ve otomasyon ayarları uygunsa ve başka tur sürmüyorsa bir tur koşar;
    /// aksi hâlde atlama nedenini sonuçla döndürür.</summary>
    public async Task<IadeSupurmeSonucDto> KosAsync(CancellationToken ct = default)
    {
        var o = _ayar.Value;
        if (!o.Aktif) return new IadeSupurmeSonucDto { Kosuldu = false, AtlanmaNedeni = "Süpürücü kapalı (IadeFiyatlama:Aktif=false)." };
        var modulNeden = IadeFiyatlamaOptions.ModulKapaliNedeni(_moduller.Value);
        if (modulNeden is not null) return new IadeSupurmeSonucDto { Kosuldu = false, AtlanmaNedeni = $"Süpürücü kapalı ({modulNeden})." };
        // Otomatik yazım ayarı eksikse tur koşmaz.
        var otomasyonEksik = _damga.CurrentValue.OtomasyonEksikMesaji();
        if (otomasyonEksik is not null)
            return new IadeSupurmeSonucDto { Kosuldu = false, AtlanmaNedeni = $"Süpürücü koşmadı: {otomasyonEksik}" };
        // With a zero timeout, WaitAsync returns false at once while another sweep holds the lock,
        // so the caller gets a skip instead of queuing.
        if (!await _kilit.WaitAsync(0, ct))
            return new IadeSupurmeSonucDto { Kosuldu = false, AtlanmaNedeni = "Zaten bir tur sürüyor; sonucu birazdan kartta görünür." };
        try
        {
            return await TurAsync(o, ct);
        }
        finally { _kilit.Release(); }
    }

    private async Task<IadeSupurmeSonucDto> TurAsync(IadeFiyatlamaOptions o, CancellationToken ct)
    {
        // A fresh scope gives the repository its own scoped dependencies, which are disposed when
        // the sweep returns.
        using var scope = _services.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IIadeFiyatlamaRepository>();
        var belgeler = await repo.GetSupurulecekBelgelerAsync(o.BeklemePayiDakika, o.PencereGun, o.KosuBasiMaksBelge, ct);
        if (belgeler.Count == 0) return new IadeSupurmeSonucDto { Kosuldu = true };

        int yazilan = 0, eslesmeyen = 0, hata = 0;
        decimal fark = 0m;
        foreach (var b in belgeler)
        {
            // Cancellation is checked only between documents, so documents already priced stay
            // written.
            if (ct.IsCancellationRequested) break;
            try
            {
                // A missing series or customer code falls back to an empty string, and a missing
                // date falls back to today. The call runs with full access as the automatic user.
                var sonuc = await repo.FiyatlaAsync(
                    new IadeFiyatlaRequest { Seri = b.Seri ?? "", Sira = b.Sira, Cari = b.CariKodu ?? "", Tarih = b.Tarih ?? DateTime.Today },
                    yaz: true, mikroKulNo: null, kullaniciId: 0, kullaniciAdi: "İade fiyatlama (otomatik)", tamErisim: true, temsilciKodu: null);
                yazilan += sonuc.YazilanSatir;
                eslesmeyen += sonuc.EslesmeyenSatir;
                fark += sonuc.ToplamFark;
            }
            catch (Exception ex)
            {
                // A failing document is logged and counted, and the loop continues with the
                // remaining documents.
                hata++;
                _logger.LogWarning(ex, "İade irsaliyesi fiyatlanamadı — {Seri}-{Sira}", b.Seri, b.Sira);
            }
        }
        _logger.LogInformation("İade fiyatlama süpürücüsü: {Belge} belge, {Satir} satır yazıldı, {Esl} eşleşmeyen, {Hata} hata, net fark {Fark:N2} TL",
            belgeler.Count, yazilan, eslesmeyen, hata, fark);
        // Belge is the number of documents fetched, not the number processed. For example, 5
        // fetched with 1 failure gives Belge 5 and Hata 1.
        return new IadeSupurmeSonucDto { Kosuldu = true, Belge = belgeler.Count, YazilanSatir = yazilan, EslesmeyenSatir = eslesmeyen, Hata = hata, ToplamFark = fark };
    }
}
