/*
 * Sends an invoice to GİB through the Mikro API and then confirms, stamps, binds and locks it in
 * the ERP; it also reports send status and records approvals of GİB number shifts. GonderAsync
 * gates the send with FaturaGonderimPlani.Karar and with any uUID already stored in the queue. It
 * then makes the send call (islemTipi 1), stores the returned uUID and reads the EFR flag back
 * through EfrDogrulaAsync. Only after EFR is confirmed does it stamp the document, run
 * BaglaVeOkuAsync (bind call islemTipi 2 plus polling for the number) and lock the document once a
 * number is read. Failures after a confirmed send are logged and reported as success with a
 * warning, not thrown. DurumAsync and GonderAsync pass Karar the same approval flag and options.
 */
using System.Diagnostics;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Fatura;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;


namespace IsYeriApi.Application.Services;

/// <summary>
/// Fatura &quot;GİB&apos;e gönder&quot; servisi — CANLI GÖNDERİM.
///
/// Akış: Mikro API üzerinden GİB e-Fatura gönderimi → EFR bayrağı ERP&apos;den doğrulanır →
/// EFR damgası + GİB numarası bağlama çağrısı → bağlanan belge kilitlenir.
/// Doğrulanamayan gönderim BELİRSİZ raporlanır; yeniden gönderilmemelidir.
/// </summary>
public sealed class FaturaGonderimService : IFaturaGonderimService
{
    private readonly IFaturaGonderimRepository _repo;
    private readonly IMikroApiClient _mikro;
    private readonly ILogger<FaturaGonderimService> _logger;
    // Kuyruk deposu — isteğe bağlı
    private readonly IFaturaKuyrukRepository? _kuyruk;
    // Açık transaction ölçümü — isteğe bağlı
    private readonly IKilitOlcumRepository? _kilitOlcum;

    /// <summary>
    /// Number-shift approval store. When it is null, no shift counts as approved and
    /// NumaraOnaylaAsync refuses every request.
    /// </summary>
    private readonly FaturaGibNoOnaylari? _numaraOnaylari;
    /// <summary>
    /// Passed as-is to FaturaGonderimOptions.Oku and may be null.
    /// </summary>
    private readonly IConfiguration? _yapilandirma;
    /// <summary>
    /// Optional voucher refresher that GonderAsync calls before reading the document state.
    /// </summary>
    private readonly IFaturaFisYenileyici? _fisYenileyici;

    public FaturaGonderimService(
        IFaturaGonderimRepository repo,
        IMikroApiClient mikro,
        ILogger<FaturaGonderimService> logger,
        IFaturaKuyrukRepository? kuyruk = null,
        IKilitOlcumRepository? kilitOlcum = null,
        FaturaGibNoOnaylari? numaraOnaylari = null,
        IConfiguration? yapilandirma = null,
        IFaturaFisYenileyici? fisYenileyici = null)
    {
        _repo = repo;
        _mikro = mikro;
        _logger = logger;
        _kuyruk = kuyruk;
        _kilitOlcum = kilitOlcum;
        _numaraOnaylari = numaraOnaylari;
        _yapilandirma = yapilandirma;
        _fisYenileyici = fisYenileyici;
        // Two waits mean EFR is read at most three times, with 1.8 s of waiting in total.
        DogrulamaBeklemeleri = new[] { TimeSpan.FromMilliseconds(600), TimeSpan.FromMilliseconds(1200) };
        // With three waits, BaglaVeOkuAsync makes up to four bind calls and waits 2+4+8 = 14 s
        // before giving up.
        BaglamaBeklemeleri = new[] { TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(8) };
    }

    // EFR bayrağı için yeniden-deneme bütçesi (bkz. EfrDogrulaAsync). Birim testler zamanlayıcıyı
    // bekletmesin diye ayarlanabilir — gerçek akışta bu değerler devreye girer.
    internal IReadOnlyList<TimeSpan> DogrulamaBeklemeleri { get; set; }

    // GİB numarası bağlama için yeniden-deneme bütçesi (bkz. BaglaVeOkuAsync): 2/4/8 sn bekleme.
    internal IReadOnlyList<TimeSpan> BaglamaBeklemeleri { get; set; }

    /// <summary>
    /// Builds the status view from the ERP state, the queue row and the queue's active flag.
    /// Without a queue repository, the queue fields come back null or false.
    /// </summary>
    public async Task<FaturaGonderimDurumDto> DurumAsync(string seri, int sira, CancellationToken ct = default)
    {
        var durum = await _repo.DurumGetirAsync(seri, sira, ct);
        var kuyrukSatiri = _kuyruk is null ? null : await _kuyruk.SatirAsync(seri, sira, ct);
        // Kuyruk durumu — kuyruk deposu verilmezse varsayılan false
        var kuyrukAktif = _kuyruk is not null && (await _kuyruk.AyarGetirAsync(ct)).Aktif;
        // The approval flag is passed in, so a document with an approved number shift is judged
        // the same way GonderAsync will judge it.
        var karar = FaturaGonderimPlani.Karar(durum, null,
            _numaraOnaylari?.Gecerli(durum) ?? false,
            Application.Options.FaturaGonderimOptions.Oku(_yapilandirma));
        return Cevir(durum, karar, kuyrukSatiri, kuyrukAktif);
    }

    /// <summary>
    /// Returns a failed result with no status when approvals are not set up or the document is
    /// missing. Otherwise it returns the refreshed status, so the UI sees the outcome.
    /// </summary>
    public async Task<FaturaNumaraOnaySonucu> NumaraOnaylaAsync(string seri, int sira, string? kullanici, CancellationToken ct = default)
    {
        if (_numaraOnaylari is null)
            return new FaturaNumaraOnaySonucu(false, "Numara onayı bu sunucuda kurulu değil.", null);

        var durum = await _repo.DurumGetirAsync(seri, sira, ct);
        if (!durum.Bulundu)
            return new FaturaNumaraOnaySonucu(false, "Fatura bulunamadı.", null);

        var no = $"{durum.Seri}-{durum.Sira}";
        // A false result from Onayla means there is no shift to approve, so the current status is
        // returned unchanged.
        if (!_numaraOnaylari.Onayla(durum, kullanici))
            return new FaturaNumaraOnaySonucu(false, no + " GİB'den kendi numarasını alacak — onaylanacak kayma yok.",
                await DurumAsync(seri, sira, ct));

        // The predicted number is the one after the last GİB sequence. For example, SonGibSira 41
        // gives No(seri, 42), and a null SonGibSira gives No(seri, 1). The expected number logged
        // next is built from the document's own Sira.
        var tahmin = FaturaGibNumarasi.No(durum.Seri, (durum.SonGibSira ?? 0) + 1);
        _logger.LogWarning("GİB NUMARASI KAYMASI ONAYLANDI — {No} GİB'den {Tahmin} alacak (olması gereken {Beklenen}). Onaylayan {Kullanici}",
            no, tahmin, FaturaGibNumarasi.No(durum.Seri, durum.Sira), kullanici ?? "?");

        // Kuyruk satırı sıradaysa onay bekleme nedeni olarak yazılır.
        var satir = _kuyruk is not null ? await _kuyruk.SatirAsync(durum.Seri, durum.Sira, ct) : null;
        // Only a row still in SIRADA gets the approval written as its wait reason; rows in any
        // other state are left untouched.
        if (_kuyruk is not null && satir?.Durum == "SIRADA")
            await _kuyruk.BeklemeYazAsync(satir.Id, $"Kayma onaylandı ({kullanici ?? "?"}) — sıradaki turda {tahmin} ile gönderilecek.", ct);

        var mesaj = no + " için kayma onaylandı (" + tahmin + ").";
        return new FaturaNumaraOnaySonucu(true, mesaj, await DurumAsync(seri, sira, ct));
    }

    /// <summary>
    /// Maps state and decision to the DTO. The date is only exposed for a found document, and the
    /// previous-document flags are false when there is no previous Sira. KuyrukSonHata prefers the
    /// wait reason over the last error.
    /// </summary>
    private static FaturaGonderimDurumDto Cevir(FaturaGonderimDurumu d, FaturaGonderimKarari k,
        FaturaKuyrukSatiri? kuyrukSatiri = null, bool kuyrukAktif = false)
        => new(d.Seri, d.Sira,
            d.Bulundu ? d.Tarih : null, d.Bulundu, d.Efr,
            k.Gonderilebilir, k.Engel.ToString(), k.Gerekce,
            d.OncekiSira, d.OncekiTarih,
            // Önceki GİB belgesinin durumu
            OncekiEfr: d.OncekiSira.HasValue && d.OncekiEfr,
            GibNoVar: d.GibNo is not null,
            OncekiGibNoVar: d.OncekiSira.HasValue && d.OncekiGibNo is not null,
            // Kuyruk alanları
            KuyrukAktif: kuyrukAktif,
            KuyrukDurum: kuyrukSatiri?.Durum,
            KuyrukDenemeSayisi: kuyrukSatiri?.DenemeSayisi,
            KuyrukSonHata: kuyrukSatiri?.BeklemeNedeni ?? kuyrukSatiri?.SonHata,
            // Tutmayan GİB no — UI buna göre aksiyon sunar
            GibNoTutmuyor: k.Engel == FaturaGonderimEngeli.GibNoTutmuyor);

    /// <summary>
    /// The steps run in a fixed order: decision check, uUID guard, send, uUID record, EFR
    /// verification, stamp, bind, lock. A send that cannot be confirmed returns without stamping or
    /// binding.
    /// </summary>
    public async Task<FaturaGonderSonucDto> GonderAsync(string seri, int sira, string? kullanici, CancellationToken ct = default)
    {
        // Fiş yenileme (varsa) gönderimden önce denenir; sonucu kullanılmaz.
        if (_fisYenileyici is not null)
            await _fisYenileyici.DeneAsync(seri, sira, null, null, 0, "gonderim", ct);

        // The state is read only after the refresh attempt has finished.
        var durum = await _repo.DurumGetirAsync(seri, sira, ct);

        // Computed once and used both for the decision and for the warning below. When it is true,
        // _numaraOnaylari is non-null, which is why the later null-forgiving access holds.
        var onayli = _numaraOnaylari?.Gecerli(durum) ?? false;
        var karar = FaturaGonderimPlani.Karar(durum, null,
            onayli,
            Application.Options.FaturaGonderimOptions.Oku(_yapilandirma));
        // The exception carries the whole decision, including its Engel and Gerekce.
        if (!karar.Gonderilebilir)
            throw new FaturaGonderilemezException(karar);

        if (onayli)
            _logger.LogWarning("TUTMAYAN GİB numarası ONAYIYLA gönderiliyor — {Seri}-{Sira} → {Tahmin} (onaylayan {Onaylayan})",
                durum.Seri, durum.Sira, FaturaGibNumarasi.No(durum.Seri, (durum.SonGibSira ?? 0) + 1),
                _numaraOnaylari!.Onaylayan(durum.Seri, durum.Sira) ?? "?");

        // This check comes after the decision, so a blocked document reports its block reason even
        // when the API is not configured.
        if (!_mikro.Kullanilabilir)
            throw new InvalidOperationException("Mikro API yapılandırılmamış — fatura gönderilemez.");

        // ERP'de gönderilmemiş görünen ama kuyrukta uUID'si olan belge daha önce GİB'e gitmiştir — yeniden gönderilmez.
        if (_kuyruk is not null && !durum.Efr)
        {
            // A stored uUID is proof of an earlier send. It is only checked when the ERP shows EFR
            // as false.
            var kanit = await _kuyruk.UuidOkuAsync(durum.Seri, durum.Sira, ct);
            if (!string.IsNullOrEmpty(kanit))
                throw new FaturaGonderilemezException(FaturaGonderimKarari.Olmaz(FaturaGonderimEngeli.ZatenGonderildi,
                    $"{durum.Seri}-{durum.Sira} daha önce GİB'e gönderilmiş (uUID {kanit}) ama "
                    + "ERP'de gönderilmemiş görünüyor — büyük ihtimalle bir rollback. YENİDEN GÖNDERİLMEZ; yapılacak iş numarasını bağlamaktır."));
        }

        _logger.LogWarning("GİB gönderimi BAŞLIYOR — {No} (tarih {Tarih:dd.MM.yyyy}, şube {Sube}), kullanıcı {Kullanici}",
            $"{durum.Seri}-{durum.Sira}", durum.Tarih, durum.SubeNo?.ToString() ?? "?",
            kullanici ?? "?");
        // islemTipi 1 is the send call. BaglaAsync uses islemTipi 2 for the number-binding call.
        var gonder = await _mikro.FaturaToEFaturaAsync(durum.Seri, durum.Sira, islemTipi: 1, subeNo: durum.SubeNo, ct);
        // Dönen uUID kuyruğa yazılır — belge sonradan gönderilmemiş görünse de yeniden gönderilmez.
        if (_kuyruk is not null && !string.IsNullOrEmpty(gonder.Uuid))
        {
            // Written before EFR verification, so the uUID guard above blocks a resend even if
            // every later step fails.
            var uuidYazildi = await _kuyruk.UuidYazAsync(durum.Seri, durum.Sira, gonder.Uuid, ct);
            _logger.LogWarning("GİB uUID alındı — {No} → {Uuid} (kuyruğa yazıldı: {Yazildi})",
                $"{durum.Seri}-{durum.Sira}", gonder.Uuid, uuidYazildi);
        }

        // Başarı belirtisi yetmez: gerçeği ERP'ye sor (EFR bayrağı).
        var efrDogrulandi = await EfrDogrulaAsync(durum.Seri, durum.Sira, gonder.ApiKabulEtti || gonder.Ulasilamadi, ct);
        // EFR is re-read with retries only if the API accepted the call or could not be reached; a
        // clear rejection gets a single read.
        if (efrDogrulandi != true)
        {
            // The result is uncertain when EFR could not be read, or when the API accepted but EFR
            // stayed false. It is a plain failure when EFR is false and the API either rejected
            // the call or was unreachable. In that case the message says a retry is safe.
            var belirsiz = efrDogrulandi is null || gonder.ApiKabulEtti;
            _logger.LogError("GİB gönderimi {Sonuc} — {No}. ApiKabul={Kabul} Ulasilamadi={Ulasilamadi} EFR={Efr} Mesaj={Mesaj} Ham={Ham}",
                belirsiz ? "BELİRSİZ" : "BAŞARISIZ", $"{durum.Seri}-{durum.Sira}",
                gonder.ApiKabulEtti, gonder.Ulasilamadi, efrDogrulandi is null ? "okunamadı" : efrDogrulandi.Value.ToString(),
                gonder.HataMesaji, gonder.HamYanit);
            // Reports not sent, with the uncertain flag, unbound and no number.
            return new FaturaGonderSonucDto(durum.Seri, durum.Sira, false, belirsiz, false, null,
                BelirsizlikMesaji($"{durum.Seri}-{durum.Sira}", gonder, okunamadi: efrDogrulandi is null, belirsiz));
        }

        // Gönderim gerçekleşti; sonraki adımlar düşerse "gitti ama tam tamamlanmadı" diye raporlanır.
        int damgaSatir = 0;
        // These defaults remain if stamping or binding throws. In that case damgaSatir stays 0 and
        // gibNo stays null.
        bool baglamaKabul = false;
        string? gibNo = null;
        string? adimHatasi = null;
        try
        {
            // Stamping runs first. If it throws, binding is skipped and the background round is
            // left to finish.
            damgaSatir = await _repo.EfrDamgalaAsync(durum.Seri, durum.Sira, ct);
            (baglamaKabul, gibNo) = await BaglaVeOkuAsync(durum.Seri, durum.Sira, durum.SubeNo, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the caller's own token is rethrown. Any other
            // OperationCanceledException is treated as a step failure.
            throw; // kullanıcı vazgeçti
        }
        catch (Exception adimEx)
        {
            // Only the first step error is kept for the user message.
            adimHatasi = adimEx.Message;
            _logger.LogError(adimEx, "Gönderim SONRASI adım düştü — {No}. Belge GİB'de; damga/bağlama arka plan turuna kaldı, sonuç BAŞARILI raporlanıyor.", $"{durum.Seri}-{durum.Sira}");
        }

        // Bound means the number was read back from the repository, regardless of whether any bind
        // call was accepted.
        var baglandi = gibNo is not null;

        // Numarası bağlanan belge Mikro'da kilitlenir.
        int kilitSatir = 0;
        if (baglandi)
        {
            // The document is locked only once its number is bound. A lock failure does not undo
            // the send or the binding.
            try { kilitSatir = await _repo.KilitleAsync(durum.Seri, durum.Sira, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception kilitEx)
            {
                // ??= keeps an earlier stamp or bind error in preference to the lock error.
                adimHatasi ??= kilitEx.Message;
                _logger.LogError(kilitEx, "Kilit adımı düştü — {No}. Belge GİB'de ve bağlı.", $"{durum.Seri}-{durum.Sira}");
            }
        }

        _logger.LogWarning("GİB gönderimi TAMAM — {No} → {GibNo} (damga: {Damga} satır, bağlandı: {Baglandi}, kilit: {Kilit} satır, API bağlama yanıtı: {BaglamaKabul}), kullanıcı {Kullanici}",
            $"{durum.Seri}-{durum.Sira}", gibNo ?? "numara okunamadı", damgaSatir, baglandi,
            kilitSatir, baglamaKabul, kullanici ?? "?");
        // Zero locked rows without an exception is logged as a permission problem.
        if (baglandi && kilitSatir == 0)
            _logger.LogWarning("Fatura KİLİTLENEMEDİ — {No}. Belge GİB'de ve bağlı, ama Mikro'da düzenlenebilir kaldı; sql/fatura_gonderim_kilit.sql'deki GRANT uygulanmalı.", $"{durum.Seri}-{durum.Sira}");
        // The message says sent whether or not the number was read. A warning is appended when any
        // post-send step threw.
        var mesaj = (gibNo is not null
            ? $"{durum.Seri}-{durum.Sira} sisteme gönderildi — {gibNo}."
            : $"{durum.Seri}-{durum.Sira} sisteme gönderildi. GİB numarası birkaç dakika içinde kendiliğinden yazılacak.")
            + (adimHatasi is not null
                ? " ⚠ Gönderim sonrası adımlar (damga/bağlama/kilit) şu an tamamlanamadı — arka plan turu birkaç dakika içinde bitirecek."
                : "");
        // damgaSatir is also 0 after an exception, but that case is already covered by adimHatasi.
        // This branch catches an update that ran but affected no rows.
        if (damgaSatir == 0 && adimHatasi is null) // damgalanamadıysa uygulama belgeyi hâlâ GÖNDERİLMEMİŞ sanacak
        {
            _logger.LogError("EFR damgası yazılamadı — {No}. Uygulama belgeyi hâlâ GÖNDERİLMEMİŞ sanacak; sql/fatura_gonderim.sql'deki GRANT uygulanmalı.", $"{durum.Seri}-{durum.Sira}");
            mesaj += " ⚠ Uygulama içi 'gönderildi' damgası yazılamadı (yetki) — belge gitti ama listede gönderilmemiş görünebilir.";
        }

        // Success is true and uncertain is false even when post-send steps failed.
        return new FaturaGonderSonucDto(durum.Seri, durum.Sira, true, false, baglandi, gibNo, mesaj);
    }

    /// <summary>
    /// EFR bayrağını ERP'den okur; tekrarDene ise DogrulamaBeklemeleri kadar yeniden dener.
    /// null dönerse (okunamadı) çağıran BELİRSİZ davranır.
    /// </summary>
    private async Task<bool?> EfrDogrulaAsync(string seri, int sira, bool tekrarDene, CancellationToken ct)
    {
        // Returns at once on true or when retries are off. Otherwise it returns the last read, not
        // the best one. For example, reads of null, false, null return null, which the caller
        // treats as uncertain.
        var sonuc = await EfrOkuAsync(seri, sira, ct);
        if (sonuc == true || !tekrarDene) return sonuc;
        foreach (var bekleme in DogrulamaBeklemeleri)
        {
            // Cancellation during a wait throws out of the whole send.
            await Task.Delay(bekleme, ct);
            sonuc = await EfrOkuAsync(seri, sira, ct);
            if (sonuc == true) return true;
        }
        return sonuc;
    }


    private async Task<bool?> EfrOkuAsync(string seri, int sira, CancellationToken ct)
    {
        // Any read failure other than caller cancellation becomes null, which means unknown and is
        // distinct from false.
        try { return await _repo.EfrMiAsync(seri, sira, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _logger.LogError(ex, "EFR doğrulaması OKUNAMADI — {Seri}-{Sira}. Sonuç BELİRSİZ sayılacak.", seri, sira);
            return null;
        }
    }


    /// <summary>
    /// A non-uncertain result produces a retry-safe message when the API was unreachable, otherwise
    /// Mikro's error text. An uncertain result warns against resending, and okunamadi chooses
    /// between the two variants of that warning.
    /// </summary>
    private static string BelirsizlikMesaji(string no, MikroFaturaGonderSonuc gonder, bool okunamadi, bool belirsiz)
    {
        // Gerçekten başarısız (gönderim gitmedi)
        if (!belirsiz) return gonder.Ulasilamadi
            ? no + " gönderilemedi — Mikro API'ye ulaşılamadı. Belge ERP'de GÖNDERİLMEMİŞ görünüyor, güvenle yeniden denenebilir."
            : MikroHataMetni.Ekle(gonder.HataMesaji ?? no + " gönderilemedi.", gonder.MikroMesaji, 500);

        // Belirsiz: belge gitmiş olabilir — yeniden gönderim çifte fatura riski.
        return no + (okunamadi
            ? " gönderildi mi DOĞRULANAMADI — ERP okunamıyor (kilit/zaman aşımı). YENİDEN GÖNDERMEYİN; Mikro'dan belgenin durumuna bakın."
            : " için Mikro hata döndürmedi ama belgenin gönderildiği DOĞRULANAMADI. Yeniden göndermeyin — Mikro'dan belgenin durumuna bakın.");
    }

    /// <summary>
    /// Teslimattan sonra GİB numarası bağlama çağrısı + numara okuması. Numara okunana kadar
    /// BaglamaBeklemeleri kadar yeniden dener; okunamazsa numara null döner.
    /// </summary>
    private async Task<(bool baglamaKabul, string? gibNo)> BaglaVeOkuAsync(
        string seri, int sira, int? subeNo, CancellationToken ct)
    {
        // The elapsed time covers every attempt, including the waits.
        var sure = Stopwatch.StartNew();
        var deneme = 0;
        var baglamaKabul = false;
        MikroFaturaGonderSonuc? sonuc = null;
        while (true)
        {
            deneme++;
            // BaglaAsync returns null on failure, so the ?. checks below treat a failed call as
            // neither accepted nor an empty-message rejection.
            sonuc = await BaglaAsync(seri, sira, subeNo, ct);

            // Boş mesajlı 400 yanıtından sonra açık transaction kalmış mı bakılır.
            baglamaKabul |= sonuc?.ApiKabulEtti == true;
            // baglamaKabul is OR-accumulated, so one accepted attempt keeps it true. An
            // empty-message rejection triggers a check for an open transaction.
            if (sonuc?.BosMesajliRet == true)
                await SizintiYoklaAsync(seri, sira, ct);

            // The number is read after every bind call, whatever that call returned.
            var okunan = await _repo.GibNoAsync(seri, sira, ct);
            if (okunan is not null)
            {
                sure.Stop();
                _logger.LogInformation("GİB numarası bağlandı — {Seri}-{Sira} → {GibNo} ({Deneme}. denemede, {Ms} ms)",
                    seri, sira, okunan, deneme, sure.ElapsedMilliseconds);
                return (baglamaKabul, okunan);
            }

            // The loop exits after the bind call that follows the last wait. With the default
            // three waits that is the fourth attempt, and deneme in the log is 4.
            if (deneme > BaglamaBeklemeleri.Count)
                break;
            // deneme is 1-based, so it indexes the waits as deneme - 1.
            await Task.Delay(BaglamaBeklemeleri[deneme - 1], ct);

            // Bekleme sonrası yeniden oku — numara kendiliğinden bağlandıysa yeni bağlama çağrısı yapılmaz.
            okunan = await _repo.GibNoAsync(seri, sira, ct);
            // A number that appeared during the wait ends the loop without another bind call.
            if (okunan is not null)
            {
                sure.Stop();
                _logger.LogInformation("GİB numarası beklemede bağlandı — {Seri}-{Sira} → {GibNo} ({Deneme}. beklemeden sonra, {Ms} ms). Gereksiz bağlama çağrısı YAPILMADI.",
                    seri, sira, okunan, deneme, sure.ElapsedMilliseconds);
                return (baglamaKabul, okunan);
            }
        }

        sure.Stop();
        _logger.LogWarning("GİB numarası bağlanamadı — {Seri}-{Sira}: {Deneme} deneme, {Ms} ms. Belge GİB'de; bağlama turu devralacak. Son yanıt: {Mesaj} Ham={Ham}",
            seri, sira, deneme, sure.ElapsedMilliseconds, sonuc?.HataMesaji, sonuc?.HamYanit);
        // baglamaKabul can be true even when no number was read.
        return (baglamaKabul, null);
    }

    /// <summary>
    /// Boş mesajlı 400 bağlama yanıtından sonra Mikro API oturumunda açık transaction
    /// kalmış mı ölçer ve sonucu loglar. Ölçüm deposu yoksa hiçbir şey yapmaz.
    /// </summary>
    private async Task SizintiYoklaAsync(string seri, int sira, CancellationToken ct)
    {
        // Without a measurement repository, an empty-message rejection is not checked further and
        // is not logged here.
        if (_kilitOlcum is null) return;
        var olcum = await _kilitOlcum.MikroApiAcikTransactionAsync(ct);
        // AcikVar false covers both a clean result and a failed measurement; Gecerli tells the two
        // apart in the log.
        if (!olcum.AcikVar)
        {
            // Sızıntı yoksa da sonuç loglanır.
            _logger.LogWarning("Bağlama BOŞ MESAJLI 400 döndü — {Seri}-{Sira}. Açık transaction yok (ölçüm: {Olcum}). Bu çağrı sızdırmadı; imza yine de kayda geçsin.",
                seri, sira, olcum.Gecerli ? "temiz" : "YAPILAMADI");
            return;
        }

        // An open transaction is logged as an error with its SPID, how many seconds it has been
        // open and the program name.
        _logger.LogError("⚠ MİKRO API SIZINTISI — {Seri}-{Sira} bağlaması boş mesajlı 400 döndü ve ardından SPID {Spid} üzerinde {AcikSn} sn'dir açık bir transaction duruyor ({Program}). Fatura kuyruğu sonraki turda gönderimi ERTELER; sızıntı kapanmazsa NOLOCK'suz her okuma SQL kilidinde bekler (nabız, e-İrsaliye). KILL için sa gerekir ve rollback ERP izini geri alır — belge GİB'de OLABİLİR, YENİDEN GÖNDERMEYİN.",
            seri, sira, olcum.Spid, olcum.AcikSn, olcum.Program);
    }

    private async Task<MikroFaturaGonderSonuc?> BaglaAsync(string seri, int sira, int? subeNo, CancellationToken ct)
    {
        // A failed bind call is logged and turned into null, so BaglaVeOkuAsync still reads the
        // number and keeps retrying.
        try { return await _mikro.FaturaToEFaturaAsync(seri, sira, islemTipi: 2, subeNo: subeNo, ct: ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GİB numarası bağlama çağrısı düştü — {Seri}-{Sira}", seri, sira);
            return null;
        }
    }
}
