/*
 * Runs card payments through several bank virtual-POS infrastructures, with each payment kept as a
 * repository row keyed by an order id. Odeme3dBaslatAsync writes a pending row before it builds
 * the bank's 3D form. Process3dCallbackAsync later receives the bank's post, checks its hash,
 * decides the final state and updates the row; on success it issues a Mikro receipt and sends a
 * portal notification. Same-day cancels and later refunds go through BankaIslemiYapAsync to the
 * matching bank client, and then the receipt is removed or reduced. BIN lookup tries a range
 * catalogue before a BIN table, and the reconciliation diagnosis asks each candidate's bank for
 * its status. Bank secrets are stored encrypted and decrypted on each call.
 */
using System.Text;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Pos;
using IsYeriApi.Infrastructure.Repositories;
using IsYeriApi.Security;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Application.Services;

/// <summary>
/// POS iş katmanı: banka POS ayarları, BIN sorgusu, 3D tahsilat, iptal/iade ve mutabakat tanısı.
/// </summary>
public sealed class PosService : IPosService
{
    /// <summary>
    /// Lifetime of a 3D session: Odeme3dBaslatAsync adds it to the current UTC time to get the
    /// expiry that is stored in the preparation row and returned as ExpiresAt.
    /// </summary>
    private static readonly TimeSpan ThreeDSessionTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Single data access point for payment rows, bank settings, BIN data, receipts and commission
    /// rules.
    /// </summary>
    private readonly IPosRepository _repo;
    /// <summary>
    /// One client per infrastructure; the methods below pick one by the Altyapi value of the bank
    /// settings row.
    /// </summary>
    private readonly INestPayClient _nestPay;
    private readonly IQnbVposClient _qnbVpos;
    private readonly IAkbankPosClient _akbankPos;
    private readonly IKuveytTurkClient _kuveytTurk;
    /// <summary>
    /// Decrypts the store key and API password, which are kept as cipher text, nonce and tag in
    /// bank settings, and encrypts them again on upsert.
    /// </summary>
    private readonly CardEncryptionService _encryption;
    /// <summary>
    /// Called only after a 3D callback sets a payment to BASARILI and the row update reports at
    /// least one affected row.
    /// </summary>
    private readonly IPortalKartOdemeBildirimi _portalKartBildirimi;
    private readonly ILogger<PosService> _logger;

    /// <summary>
    /// sadeceAktif is passed as true, so only banks marked active are listed; a given portal user
    /// id filters the list further.
    /// </summary>
    public Task<IReadOnlyList<BankaPosDto>> ListBankalarAsync(int? portalKullaniciId,
        CancellationToken ct = default) =>
        _repo.ListBankalarAsync(sadeceAktif: true, portalKullaniciId, ct);

    /// <summary>
    /// Girilen kart numarasından kartın basıldığı banka/kart tipini çıkarır.
    /// 1) BIN aralık kataloğu. 2) Bulunamazsa BIN tablosu.
    /// 3) Hiçbiri eşleşmezse yalnızca kart numarası şeması (4→VISA, 5→MASTERCARD …), taksit kapalı.
    /// </summary>
    public async Task<PosBinSonucDto> BinSorgulaAsync(string bin, CancellationToken ct = default)
    {
        // Keeps only digit characters, so a null or formatted input such as "4543 6012 3456"
        // becomes "454360123456", and input with no digits becomes empty.
        var rakam = new string((bin ?? string.Empty).Where(char.IsDigit).ToArray());
        // Keeps at most the first eight digits: "454360123456" gives "45436012", and shorter input
        // stays as it is.
        var bin8 = rakam.Length > 8 ? rakam[..8] : rakam;
        // The scheme is guessed from all digits before any lookup, so every result, even an
        // unrecognized one, can still carry a card type.
        var sema = TespitKartTipi(rakam);

        // 1) Katalog: BIN aralıklarından eşleme.
        if (bin8.Length >= 6)
        {
            // The catalogue is tried only for six to eight digits.
            var bkm = await BkmAralikSorgulaAsync(bin8, sema, ct);
            if (bkm is not null) return bkm;
        }

        // 2) BIN tablosu.
        if (bin8.Length < 6)
        {
            // Fewer than six digits can be looked up in neither source, so the card is returned as
            // unrecognized, with installments off and only the scheme guess.
            return new PosBinSonucDto { Bin = bin8, Taninan = false, KartTipi = sema, TaksitYapilabilir = false };
        }
        // The lookup uses the truncated prefix, which may be six, seven or eight digits long.
        var kayit = await _repo.BinBulAsync(bin8, ct);
        if (kayit is null)
        {
            // No BIN table row either, so the result is the same unrecognized shape as the
            // short-input case.
            return new PosBinSonucDto { Bin = bin8, Taninan = false, KartTipi = sema, TaksitYapilabilir = false };
        }
        // Maaş/debit/prepaid kart taksit yapamaz.
        var kredi = string.Equals(kayit.KartKategori, "CREDIT", StringComparison.OrdinalIgnoreCase);
        // A recognized card allows installments only when its category is CREDIT (any casing) and
        // the acquirer flag is set. The stored card type wins over the scheme guess, and a blank
        // logo file gives a null LogoUrl.
        return new PosBinSonucDto
        {
            Bin = bin8,
            Taninan = true,
            BankaKod = kayit.BankaKod,
            BankaAd = kayit.BankaAd,
            KartTipi = kayit.KartTipi ?? sema,
            TaksitYapilabilir = kredi && kayit.AcquirerAktif,
            LogoUrl = string.IsNullOrWhiteSpace(kayit.LogoDosya)
                ? null : $"logo_banka/{kayit.LogoDosya}",
        };
    }

    /// <summary>
    /// Katalogdan BIN öneki aralık eşlemesi. Önek 8 haneye 0 ve 9 ile doldurularak kapsanan
    /// aralıklar sorgulanır.
    /// <c>null</c> = katalog sonucu yok (BIN tablosu akışına düş).
    /// </summary>
    private async Task<PosBinSonucDto?> BkmAralikSorgulaAsync(string bin8, string? sema, CancellationToken ct)
    {
        // Widens the prefix into an inclusive range of eight-digit numbers: "454360" gives lo
        // 45436000 and hi 45436099, and a full eight-digit prefix gives lo equal to hi. If either
        // parse fails, the catalogue is skipped.
        if (!int.TryParse(bin8.PadRight(8, '0'), out var lo) || !int.TryParse(bin8.PadRight(8, '9'), out var hi))
        {
            return null;
        }
        var (ok, cozum) = await _repo.BinAralikBulAsync(lo, hi, ct);
        // ok == false means the catalogue could not be queried. Returning null makes
        // BinSorgulaAsync try the BIN table instead. A query that succeeds with no match also
        // returns null, so the BIN table is consulted.
        if (!ok)
        {
            return null; // katalog kullanılamıyor — BIN tablosu akışına düş.
        }
        if (cozum is null)
        {
            return null; // katalogda eşleşme yok — BIN tablosu akışına düş.
        }
        // lo equals hi only for an eight-digit prefix, which BinKarariVer treats as a complete
        // BIN.
        return BinKarariVer(bin8, lo == hi, cozum, sema);
    }

    /// <summary>
    /// Saf katalog karar motoru.
    /// <para>Kısmi önekte kapsanan aralıklar birden fazla bankaya aitse banka belirsizdir,
    /// kart tanınmış sayılmaz.</para>
    /// <para>Taksit yalnız kredi kartında açılır; kısmi önekte birden fazla kategori varsa
    /// kategori belirsiz sayılır ve taksit kapalı kalır.</para>
    /// </summary>
    public static PosBinSonucDto BinKarariVer(string bin8, bool tamBin,
        BinAralikSonucRow a, string? sema)
    {
        // A partial prefix whose covered ranges belong to more than one bank cannot name the
        // issuer. Example: a six-digit prefix matching ranges of two banks. A complete BIN skips
        // this check even when BankaSayisi is above one.
        if (!tamBin && a.BankaSayisi > 1)
        {
            // Unrecognized result, but the catalogue's scheme is still preferred over the
            // number-based guess.
            return new PosBinSonucDto
            {
                Bin = bin8, Taninan = false, KartTipi = a.KartSemasi ?? sema,
                TaksitYapilabilir = false,
            };
        }
        // The category is used only when it is unambiguous: a complete BIN always qualifies, and a
        // partial prefix qualifies only when its ranges show at most one category.
        var kredibil = tamBin || a.KategoriSayisi <= 1;
        // Example: a partial prefix covering both CREDIT and DEBIT ranges has KategoriSayisi 2, so
        // kredi is false and installments stay off even though the bank is known.
        var kredi = kredibil
            && string.Equals(a.KartKategori, "CREDIT", StringComparison.OrdinalIgnoreCase);
        // Installments need both a credit card and an active acquirer flag. Marka is filled only
        // on this catalogue path; the BIN table path does not set it.
        return new PosBinSonucDto
        {
            Bin = bin8,
            Taninan = true,
            BankaKod = a.BankaKod,
            BankaAd = a.BankaAd,
            KartTipi = a.KartSemasi ?? sema,
            Marka = a.Marka,
            TaksitYapilabilir = kredi && a.AcquirerAktif,
            LogoUrl = string.IsNullOrWhiteSpace(a.LogoDosya)
                ? null : $"logo_banka/{a.LogoDosya}",
        };
    }

    /// <summary>
    /// All dependencies are injected; the fields are readonly and are assigned only here.
    /// </summary>
    public PosService(IPosRepository repository, INestPayClient nestPayClient,
        IQnbVposClient qnbVposClient, IAkbankPosClient akbankPosClient,
        IKuveytTurkClient kuveytTurkClient, CardEncryptionService encryption,
        IPortalKartOdemeBildirimi portalKartBildirimi, ILogger<PosService> logger)
    {
        _repo = repository;
        _nestPay = nestPayClient;
        _qnbVpos = qnbVposClient;
        _akbankPos = akbankPosClient;
        _kuveytTurk = kuveytTurkClient;
        _encryption = encryption;
        _portalKartBildirimi = portalKartBildirimi;
        _logger = logger;
    }

    /// <summary>
    /// Returns null when no composed status row exists for the order id.
    /// </summary>
    public async Task<OdemeDurumSorguDto?> GetOdemeDurumAsync(string orderId, CancellationToken ct = default)
    {
        var row = await _repo.GetOdemeDurumComposedAsync(orderId, ct);
        if (row is null) return null;
        // İstemciye dönük "BEKLIYOR_3D" türetimi: banka yönlendirmesi tamam ama 3D dönüşü henüz yok
        var durum = (row.Durum, row.Durum3D) switch
        {
            ("HAZIRLANDI", "BEKLIYOR") => "BEKLIYOR_3D",
            ("HAZIRLANDI", "TIMEOUT") => "TIMEOUT",
            ("HAZIRLANDI", "REDDEDILDI") => "REDDEDILDI",
            _ => row.Durum,
        };
        // "----" is treated like a missing value, so no placeholder digits reach the client.
        var kartSon4 = row.KartSon4 is null or "----" ? null : row.KartSon4;
        // The bank's own message wins. Only when it is null is a fixed text chosen from the
        // derived status; for example, HAZIRLANDI with BEKLIYOR gives BEKLIYOR_3D and the
        // 3D-waiting text.
        var mesaj = row.BankaResponseMsg ?? durum switch
        {
            "BEKLIYOR_3D" => "3D doğrulama bekleniyor.",
            "BASARILI" => "Tahsilat onaylandı.",
            "REDDEDILDI" => "Tahsilat reddedildi.",
            "TIMEOUT" => "3D oturumu zaman aşımına uğradı.",
            "IPTAL" => "Tahsilat iptal edildi.",
            "IADE" => "Tahsilat iade edildi.",
            _ => "Tahsilat durumu güncelleniyor.",
        };
        // Raw bank codes and the last update time pass through unchanged; only Durum, Mesaj and
        // KartSon4 are derived.
        return new OdemeDurumSorguDto
        {
            OrderId = row.OrderId,
            Durum = durum,
            Mesaj = mesaj,
            Tutar = row.Tutar,
            Taksit = row.Taksit,
            KartSon4 = kartSon4,
            KartTipi = row.KartTipi,
            BankaAuthCode = row.BankaAuthCode,
            BankaTransId = row.BankaTransId,
            BankaProcReturnCode = row.BankaProcReturnCode,
            Zaman = row.SonGuncelleme,
        };
    }

    /// <summary>
    /// Aynı gün iptal: Banka tarafı Void + DB durumu IPTAL.
    /// Sadece AyniGunMu = true ve Durum = BASARILI tahsilatlar iptal edilebilir.
    /// </summary>
    public async Task<OdemeSonucDto> OdemeIptalAsync(string orderId, int kullaniciId, string istemciIp,
        CancellationToken ct = default)
    {
        // A missing order, a wrong status and a payment from another day all raise
        // ArgumentException before any bank call is made.
        var orijinal = await _repo.GetOdemeAsync(orderId, ct)
            ?? throw new ArgumentException("İptal edilecek tahsilat bulunamadı: " + orderId);

        if (orijinal.Durum != "BASARILI")
            throw new ArgumentException($"Sadece BAŞARILI tahsilatlar iptal edilebilir (mevcut: {orijinal.Durum}).");
        // A BASARILI payment from an earlier day is refused here and has to go through
        // OdemeIadeAsync.
        if (!orijinal.AyniGunMu)
            throw new ArgumentException("Aynı gün olmayan tahsilat iptal edilemez; lütfen iade yapın.");

        // A user cancel adds no extra note; the refund path passes its own note when it falls back
        // to a void.
        return await VoidUygulaAsync(orijinal, kullaniciId, istemciIp, null, ct);
    }

    /// <summary>
    /// Banka'ya Void isteği gönderir ve tahsilat satırını IPTAL yapar; Mikro makbuzu geri alınır.
    /// Hem kullanıcı iptali hem gün sonu öncesi tam iade senaryosu kullanır.
    /// Banka iptali reddederse tahsilat orijinal durumunda kalır.
    /// </summary>
    private async Task<OdemeSonucDto> VoidUygulaAsync(OdemeDetayDto orijinal, int kullaniciId,
        string istemciIp, string? notEki, CancellationToken ct)
    {
        var orderId = orijinal.OrderId;
        // The settings row comes from the id stored on the payment, not from the caller, so the
        // void goes to the bank that took the payment.
        var banka = await _repo.GetBankaAyarAsync(orijinal.BankaPosAyarId, ct)
            ?? throw new InvalidOperationException("Banka POS ayarı bulunamadı (silinmiş olabilir).");

        // The void carries the original amount and installment count. Card fields are null because
        // the transaction is named by its order id.
        var cevap = await BankaIslemiYapAsync(banka, "VOID", orderId, null, null, null,
            orijinal.Tutar, orijinal.Taksit, null, istemciIp, ct);

        // On rejection nothing is written; the returned result repeats the payment's current
        // status along with the bank's code and message.
        if (!cevap.BasariliMi)
        {
            // Banka tarafı iptali reddetti — DB'de tahsilat orijinal durumda kalır.
            _logger.LogWarning(
                "POS iptal reddedildi (tahsilat {Durum} kalıyor): order={OrderId} kod={Code} msg={Msg}",
                orijinal.Durum, orderId, cevap.ProcReturnCode, cevap.ErrMsg);
            return new OdemeSonucDto
            {
                OrderId = orderId,
                Durum = orijinal.Durum,
                Tutar = orijinal.Tutar,
                Taksit = orijinal.Taksit,
                KartSon4 = orijinal.KartSon4,
                KartTipi = orijinal.KartTipi,
                BankaAuthCode = orijinal.BankaAuthCode,
                BankaTransId = orijinal.BankaTransId,
                BankaHostRefNum = orijinal.BankaHostRefNum,
                BankaProcReturnCode = cevap.ProcReturnCode,
                Mesaj = cevap.ErrMsg ?? "İptal reddedildi",
                Zaman = DateTime.UtcNow,
            };
        }

        // This point is reached only after the bank accepted the void, so the row always becomes
        // IPTAL here.
        var yeniDurum = "IPTAL";
        // References from the void response replace the stored ones only when present; otherwise
        // the original auth code, transaction id and host reference are kept.
        await _repo.UpdateOdemeSonucAsync(new OdemeSonucGuncellemeRow(
            orderId,
            yeniDurum,
            cevap.AuthCode ?? orijinal.BankaAuthCode,
            cevap.TransId ?? orijinal.BankaTransId,
            cevap.HostRefNum ?? orijinal.BankaHostRefNum,
            cevap.ProcReturnCode,
            cevap.ErrMsg ?? (cevap.BasariliMi ? "İptal edildi" : null),
            cevap.RawResponse), ct);

        // Banka iptali kabul etti: Mikro tahsilat makbuzu da geri alınır. Kilitli ya da
        // güvenle eşleşmeyen makbuza dokunulmaz, kullanıcıya not düşülür.
        string makbuzNotu = string.Empty;
        // The receipt is rolled back after the row update, so a failure here leaves the row
        // already IPTAL.
        if (cevap.BasariliMi)
        {
            try
            {
                // The rollback result picks the note for the user: deleted, locked or already
                // processed in the portfolio, or not matched safely. Any other value gives no
                // note.
                var geriAl = await _repo.MakbuzGeriAlAsync(orderId, ct);
                makbuzNotu = geriAl switch
                {
                    MakbuzGeriAlSonuc.Silindi => " (Mikro makbuzu silindi)",
                    MakbuzGeriAlSonuc.Muhasebelesmis => " (Mikro makbuzu kilitli/portföyde işlem görmüş — elle silin)",
                    MakbuzGeriAlSonuc.PortfoyBelirsiz => " (Mikro makbuzu güvenle eşleşmedi — elle silin)",
                    _ => string.Empty,
                };
                _logger.LogInformation("POS iptal makbuz geri-alma: order={OrderId} sonuc={Sonuc}", orderId, geriAl);
                if (geriAl == MakbuzGeriAlSonuc.Muhasebelesmis)
                    _logger.LogWarning(
                        "İptal edilen tahsilatın Mikro makbuzu KİLİTLİ/portföyde işlem görmüş, otomatik silinmedi — elle düzeltme gerekir: order={OrderId}", orderId);
                if (geriAl == MakbuzGeriAlSonuc.PortfoyBelirsiz)
                    _logger.LogError(
                        "İptal edilen tahsilatın Mikro makbuzu SİLİNMEDİ: yan satırlar (KK portföy / banka bacağı) tekil çözülemedi — MK numarasını devralmış yabancı satır silinmesin diye dokunulmadı: order={OrderId}", orderId);
            }
            catch (Exception ex)
            {
                // Any exception during the rollback is logged and turned into a note, so the
                // accepted void is still reported to the caller as successful.
                _logger.LogError(ex,
                    "İptal sonrası Mikro makbuzu SİLİNEMEDİ (iptal/Void BAŞARILI kaldı, makbuz Mikro'da durabilir): order={OrderId}", orderId);
                makbuzNotu = " (Mikro makbuzu silinemedi — kontrol edin)";
            }
        }

        _logger.LogInformation("POS iptal sonuç: order={OrderId} durum={Durum} kullaniciId={KullaniciId}",
            orderId, yeniDurum, kullaniciId);
        // The success message joins the base text, the receipt note and, when given, the caller's
        // note after a space. The bank references come from the void response, not from the stored
        // row.
        return new OdemeSonucDto
        {
            OrderId = orderId,
            Durum = yeniDurum,
            Tutar = orijinal.Tutar,
            Taksit = orijinal.Taksit,
            KartSon4 = orijinal.KartSon4,
            KartTipi = orijinal.KartTipi,
            BankaAuthCode = cevap.AuthCode,
            BankaTransId = cevap.TransId,
            BankaHostRefNum = cevap.HostRefNum,
            BankaProcReturnCode = cevap.ProcReturnCode,
            Mesaj = cevap.BasariliMi
                ? "İptal başarılı" + makbuzNotu + (string.IsNullOrEmpty(notEki) ? string.Empty : " " + notEki)
                : cevap.ErrMsg ?? "İptal reddedildi",
            Zaman = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// İade: bankaya Refund gönderilir ve iade için yeni bir order satırı açılır. Tam iadede
    /// orijinal tahsilat IADE olur ve Mikro makbuzu geri alınır; kısmi iadede makbuz kalan
    /// tutara güncellenir. Tahsilat henüz banka gün sonuna girmemişse tam iade Void'e
    /// çevrilir, kısmi iade reddedilir.
    /// </summary>
    public async Task<OdemeSonucDto> OdemeIadeAsync(string orderId, decimal tutar, int kullaniciId,
        string istemciIp, CancellationToken ct = default)
    {
        // Zero and negative amounts are rejected before the payment is read.
        if (tutar <= 0) throw new ArgumentException("İade tutarı 0'dan büyük olmalı.");

        var orijinal = await _repo.GetOdemeAsync(orderId, ct)
            ?? throw new ArgumentException("İade edilecek tahsilat bulunamadı: " + orderId);

        if (orijinal.Durum != "BASARILI")
            throw new ArgumentException($"Sadece BAŞARILI tahsilatlar iade edilebilir (mevcut: {orijinal.Durum}).");
        // Mirror of the check in OdemeIptalAsync: a BASARILI payment is open to exactly one of the
        // two routes, depending on AyniGunMu.
        if (orijinal.AyniGunMu)
            throw new ArgumentException("Aynı gün yapılan tahsilat iade edilemez; lütfen iptal yapın.");
        if (tutar > orijinal.Tutar)
            throw new ArgumentException("İade tutarı orijinal tahsilattan büyük olamaz.");

        // Önceki başarılı iadelerle birlikte orijinal tutar aşılamaz.
        var oncekiBasariliIadeTutari = await _repo.ToplamBasariliIadeAsync(orderId, ct);
        // Cumulative check with a half-cent tolerance. Example: an original of 100.00 with 60.00
        // already refunded accepts 40.00 (total 100.00) but rejects 40.01 (total 100.01, above
        // 100.005).
        if (oncekiBasariliIadeTutari + tutar > orijinal.Tutar + 0.005m)
            throw new ArgumentException(
                $"İade tutarı kalan tutarı aşıyor (orijinal {orijinal.Tutar:F2} TL, " +
                $"önceki iadeler {oncekiBasariliIadeTutari:F2} TL, kalan {orijinal.Tutar - oncekiBasariliIadeTutari:F2} TL).");

        var banka = await _repo.GetBankaAyarAsync(orijinal.BankaPosAyarId, ct)
            ?? throw new InvalidOperationException("Banka POS ayarı bulunamadı.");

        // The refund is always sent as one installment for the requested amount, whatever the
        // original installment count was.
        var cevap = await BankaIslemiYapAsync(banka, "REFUND", orderId, null, null, null,
            tutar, 1, null, istemciIp, ct);

        // Tahsilat henüz banka gün sonuna (batch) girmemiş: iade yapılamaz.
        if (!cevap.BasariliMi && BatchSettleOlmamis(cevap))
        {
            // If the payment is not yet settled and the full amount is asked for, the refund
            // becomes a void. That marks the original row IPTAL instead of creating a new refund
            // row.
            if (tutar == orijinal.Tutar)
            {
                _logger.LogInformation(
                    "İade batch ölü penceresi (ProcReturnCode={Code}) — TAM iade Void'e düşürülüyor: order={OrderId}",
                    cevap.ProcReturnCode, orderId);
                return await VoidUygulaAsync(orijinal, kullaniciId, istemciIp,
                    "(banka gün sonu öncesi olduğundan İptal/Void uygulandı)", ct);
            }

            _logger.LogInformation(
                "İade batch ölü penceresi (ProcReturnCode={Code}) — KISMİ iade Void edilemez, reddedildi: order={OrderId} tutar={Tutar:F2}/{Toplam:F2}",
                cevap.ProcReturnCode, orderId, tutar, orijinal.Tutar);
            // A partial amount cannot be voided, so nothing is written; a HATA result tells the
            // caller to retry after settlement or to void the whole payment.
            return new OdemeSonucDto
            {
                OrderId = orderId,
                Durum = "HATA",
                Tutar = tutar,
                Taksit = 1,
                KartSon4 = orijinal.KartSon4,
                KartTipi = orijinal.KartTipi,
                BankaProcReturnCode = cevap.ProcReturnCode,
                Mesaj = "Bu tahsilat henüz banka gün sonuna (batch) girmediği için kısmi iade yapılamıyor. Gün sonundan sonra tekrar deneyin ya da tamamını geri almak için İptal (Void) kullanın.",
                Zaman = DateTime.UtcNow,
            };
        }

        // The refund gets a fresh order id; the original order id is stored on the new row as its
        // link back.
        var yeniOrderId = OrderIdUret();
        // Any other bank failure still creates the refund row, with status HATA, so failed
        // attempts are recorded as well.
        var yeniDurum = cevap.BasariliMi ? "IADE" : "HATA";

        // İade, orijinale bağlı yeni bir order satırı olarak kaydedilir.
        await _repo.InsertHazirlananOdemeAsync(new OdemeHazirlikRow(
            yeniOrderId,
            "NATIVE",
            banka.Id,
            orijinal.CariKod,
            orijinal.CariUnvan,
            orijinal.PlasiyerKod,
            kullaniciId,
            true,
            tutar,
            orijinal.ParaBirimi,
            1,
            yeniDurum,
            orijinal.KartSon4,
            null,
            orijinal.KartTipi,
            orderId,
            istemciIp), ct);

        // The new row is inserted with the decided status first and then updated with the bank's
        // references and message, so both calls must use the same yeniOrderId.
        await _repo.UpdateOdemeSonucAsync(new OdemeSonucGuncellemeRow(
            yeniOrderId,
            yeniDurum,
            cevap.AuthCode,
            cevap.TransId,
            cevap.HostRefNum,
            cevap.ProcReturnCode,
            cevap.ErrMsg ?? (cevap.BasariliMi ? "İade edildi" : null),
            cevap.RawResponse), ct);

        var iadeNotu = string.Empty;
        // Full refund: the original row moves to IADE, keeps its own bank references, and gets a
        // message naming the refund order.
        if (cevap.BasariliMi && tutar == orijinal.Tutar)
        {
            await _repo.UpdateOdemeSonucAsync(new OdemeSonucGuncellemeRow(
                orderId,
                "IADE",
                orijinal.BankaAuthCode,
                orijinal.BankaTransId,
                orijinal.BankaHostRefNum,
                orijinal.BankaProcReturnCode,
                $"Tam iade edildi (yeni order: {yeniOrderId})",
                null), ct);

            // Tam iade: Mikro makbuzu geri alınır.
            try
            {
                // Same rollback and note mapping as in VoidUygulaAsync, applied to the original
                // order.
                var geriAl = await _repo.MakbuzGeriAlAsync(orderId, ct);
                iadeNotu = geriAl switch
                {
                    MakbuzGeriAlSonuc.Silindi => " (Mikro makbuzu silindi)",
                    MakbuzGeriAlSonuc.Muhasebelesmis => " (Mikro makbuzu kilitli/portföyde işlem görmüş — elle silin)",
                    MakbuzGeriAlSonuc.PortfoyBelirsiz => " (Mikro makbuzu güvenle eşleşmedi — elle silin)",
                    _ => string.Empty,
                };
                _logger.LogInformation("POS iade makbuz geri-alma: order={OrderId} sonuc={Sonuc}", orderId, geriAl);
                if (geriAl == MakbuzGeriAlSonuc.Muhasebelesmis)
                    _logger.LogWarning(
                        "İade edilen tahsilatın Mikro makbuzu KİLİTLİ/portföyde işlem görmüş, otomatik silinmedi — elle düzeltme gerekir: order={OrderId}", orderId);
                if (geriAl == MakbuzGeriAlSonuc.PortfoyBelirsiz)
                    _logger.LogError(
                        "İade edilen tahsilatın Mikro makbuzu SİLİNMEDİ: yan satırlar (KK portföy / banka bacağı) tekil çözülemedi — MK numarasını devralmış yabancı satır silinmesin diye dokunulmadı: order={OrderId}", orderId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "İade sonrası Mikro makbuzu SİLİNEMEDİ (iade/Credit BAŞARILI kaldı, makbuz Mikro'da durabilir): order={OrderId}", orderId);
                iadeNotu = " (Mikro makbuzu silinemedi — kontrol edin)";
            }
        }
        else if (cevap.BasariliMi)
        {
            // Kısmi iade: Mikro makbuzu kalan tutara güncellenir (kümülatif tam iadede silinir).
            try
            {
                // The outcome picks a note. Guncellendi and Silindi are the completed cases; a
                // locked or unmatched receipt is left for manual correction.
                var guncelle = await _repo.MakbuzKalanaGuncelleAsync(orderId, ct);
                iadeNotu = guncelle switch
                {
                    MakbuzGuncelleSonuc.Guncellendi => " (Mikro makbuzu kalan tutara güncellendi)",
                    MakbuzGuncelleSonuc.Silindi => " (kümülatif tam iade — Mikro makbuzu silindi)",
                    MakbuzGuncelleSonuc.Muhasebelesmis => " (Mikro makbuzu kilitli/portföyde işlem görmüş — kalanı elle düzeltin)",
                    MakbuzGuncelleSonuc.PortfoyBelirsiz => " (Mikro makbuzu güvenle eşleşmedi — kalanı elle düzeltin)",
                    _ => string.Empty,
                };
                _logger.LogInformation("Kısmi iade Mikro makbuz güncelleme: order={OrderId} iade={Tutar:F2}/{Toplam:F2} sonuc={Sonuc}",
                    orderId, tutar, orijinal.Tutar, guncelle);
                if (guncelle == MakbuzGuncelleSonuc.Muhasebelesmis)
                    _logger.LogWarning(
                        "Kısmi iade makbuzu kilitli/portföyde işlem görmüş, kalan tutara otomatik güncellenemedi — elle düzeltme gerekir: order={OrderId}", orderId);
                if (guncelle == MakbuzGuncelleSonuc.PortfoyBelirsiz)
                    _logger.LogError(
                        "Kısmi iade makbuzu GÜNCELLENMEDİ: eski makbuzun yan satırları (KK portföy / banka bacağı) tekil çözülemedi — yabancı satır silinmesin diye dokunulmadı, makbuz tam tutarda kaldı: order={OrderId}", orderId);
            }
            catch (Exception ex)
            {
                // As with full refunds, an exception here is logged and becomes a note, and the
                // accepted refund is still reported as successful.
                _logger.LogError(ex,
                    "Kısmi iade sonrası Mikro makbuzu güncellenemedi (iade/Credit BAŞARILI kaldı, makbuz tam tutarda durabilir): order={OrderId}", orderId);
                iadeNotu = " (Mikro makbuzu güncellenemedi — kontrol edin)";
            }
        }

        _logger.LogInformation("POS iade sonuç: orijinal={OrderId} iade={Iade} durum={Durum} tutar={Tutar:F2}",
            orderId, yeniOrderId, yeniDurum, tutar);
        // OrderId stays the original order and YeniIadeOrderId names the refund row; Tutar is the
        // refunded amount, not the original.
        return new OdemeSonucDto
        {
            OrderId = orderId,
            YeniIadeOrderId = yeniOrderId,
            Durum = yeniDurum,
            Tutar = tutar,
            Taksit = 1,
            KartSon4 = orijinal.KartSon4,
            KartTipi = orijinal.KartTipi,
            BankaAuthCode = cevap.AuthCode,
            BankaTransId = cevap.TransId,
            BankaHostRefNum = cevap.HostRefNum,
            BankaProcReturnCode = cevap.ProcReturnCode,
            Mesaj = cevap.BasariliMi
                ? "İade başarılı" + iadeNotu
                : cevap.ErrMsg ?? "İade reddedildi",
            Zaman = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Queries the bank status of each candidate in a time window and classifies it. This method
    /// only reads; no payment row is changed here.
    /// </summary>
    public async Task<MutabakatTaniRaporDto> MutabakatTaniAsync(int gunGeriye, int gunIleri, int enFazla,
        CancellationToken ct = default)
    {
        var simdi = DateTime.UtcNow;
        // The window starts at least one day back, even when gunGeriye is zero or negative.
        // Example: gunGeriye 7 and gunIleri 1 give seven days ago up to one day ago.
        var baslangic = simdi.AddDays(-Math.Max(1, gunGeriye));
        // A negative gunIleri counts as zero, so the window never ends in the future.
        var bitis = simdi.AddDays(-Math.Max(0, gunIleri));
        // If gunIleri reaches further back than gunGeriye, for example 3 back and 10, the end is
        // pulled up to the start, which leaves a window of zero width.
        if (bitis < baslangic) bitis = baslangic;

        // The number of candidates is clamped to 1–200.
        var adaylar = await _repo.ListMutabakatTaniAdaylariAsync(baslangic, bitis, Math.Clamp(enFazla, 1, 200), ct);
        var satirlar = new List<MutabakatTaniSatirDto>(adaylar.Count);
        // Settings are cached per id, null included, so each settings row, or its absence, is
        // fetched once per report.
        var bankaCache = new Dictionary<int, BankaPosAyarRow?>();

        foreach (var aday in adaylar)
        {
            // Cancellation is checked between candidates, so a cancelled report stops before the
            // next bank query.
            ct.ThrowIfCancellationRequested();
            if (!bankaCache.TryGetValue(aday.BankaPosAyarId, out var banka))
            {
                banka = await _repo.GetBankaAyarAsync(aday.BankaPosAyarId, ct);
                bankaCache[aday.BankaPosAyarId] = banka;
            }
            if (banka is null)
            {
                satirlar.Add(TaniSatiri(aday, "DESTEKLENMIYOR", null, "Banka ayarı bulunamadı."));
                continue;
            }

            NestPayDurumCevap? cevap;
            try
            {
                // A null answer means the infrastructure has no status-query adapter. Any
                // exception becomes BELIRSIZ, with only the exception type name as the message.
                cevap = await PosDurumSorgu.SorgulaAsync(banka, _encryption, _nestPay, _qnbVpos, _akbankPos, aday.OrderId, ct);
                if (cevap is null)
                {
                    satirlar.Add(TaniSatiri(aday, "DESTEKLENMIYOR", null, $"{banka.Altyapi} için durum sorgusu adapter'ı yok — banka panelinden elle bakın."));
                    continue;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Mutabakat tanı: order={OrderId} sorgulanamadı.", aday.OrderId);
                satirlar.Add(TaniSatiri(aday, "BELIRSIZ", null, "Sorgu hatası: " + ex.GetType().Name));
                continue;
            }

            string sonuc;
            // The checks run in order. A communication failure is BELIRSIZ. No bank record is YOK.
            // An approved record is ONAYLI, unless the bank's captured amount differs from ours,
            // which gives TUTARSIZ. A reversed record or a non-00 code is YOK. Anything else, such
            // as a pending state, stays BELIRSIZ.
            if (!cevap.IletisimBasarili) sonuc = "BELIRSIZ";
            else if (!cevap.KayitVarMi) sonuc = "YOK";
            else if (cevap.OnaylandiMi)
                sonuc = cevap.CaptureTutarHam is { } captureTutar && !Pos3dMutabakatService.TutarEsitMi(captureTutar, aday.Tutar)
                    ? "TUTARSIZ"
                    : "ONAYLI";
            else if (cevap.GeriAlinmisMi || (cevap.ProcReturnCode is not null && cevap.ProcReturnCode != "00"))
                sonuc = "YOK";
            else sonuc = "BELIRSIZ"; // bekleyen / bilinmeyen durum

            satirlar.Add(TaniSatiri(aday, sonuc, cevap, cevap.Mesaj));
        }

        // Only ONAYLI rows count toward the approved total. TUTARSIZ rows appear in Kayitlar and
        // ToplamKayit but in none of the summary counts.
        var onayli = satirlar.Where(s => s.Sonuc == "ONAYLI").ToList();
        return new MutabakatTaniRaporDto
        {
            Ozet = new MutabakatTaniOzetDto
            {
                BaslangicUtc = baslangic,
                BitisUtc = bitis,
                ToplamKayit = satirlar.Count,
                OnayliAdet = onayli.Count,
                OnayliTutar = onayli.Sum(s => s.Tutar),
                YokAdet = satirlar.Count(s => s.Sonuc == "YOK"),
                BelirsizAdet = satirlar.Count(s => s.Sonuc == "BELIRSIZ"),
                DesteklenmiyorAdet = satirlar.Count(s => s.Sonuc == "DESTEKLENMIYOR"),
            },
            Kayitlar = satirlar,
        };
    }

    /// <summary>
    /// Builds one report row from the candidate and the optional bank answer; every bank field is
    /// null when there is no answer.
    /// </summary>
    private static MutabakatTaniSatirDto TaniSatiri(MutabakatAdayRow aday, string sonuc,
        NestPayDurumCevap? cevap, string? mesaj) => new()
    {
        OrderId = aday.OrderId,
        IstekZamaniUtc = aday.IstekZamani,
        Tutar = aday.Tutar,
        CariKod = aday.CariKod,
        CariUnvan = aday.CariUnvan,
        BankaKodu = aday.BankaKodu,
        Altyapi = aday.Altyapi,
        Durum = aday.Durum,
        Sonuc = sonuc,
        AuthCode = cevap?.AuthCode,
        TransId = cevap?.TransId,
        HostRefNum = cevap?.HostRefNum,
        ProcReturnCode = cevap?.ProcReturnCode,
        CaptureTutarHam = cevap?.CaptureTutarHam,
        TutarUyusuyorMu = cevap?.CaptureTutarHam is { } tutar
            ? Pos3dMutabakatService.TutarEsitMi(tutar, aday.Tutar)
            : null,
        BankaMesaji = mesaj,
        // Ham banka cevabı "YOK" dışındaki satırlarda saklanır.
        HamCevap = sonuc != "YOK" ? cevap?.RawResponse : null,
    };

    /// <summary>Banka işlemi henüz gün sonuna (batch) girmemiş.</summary>
    private static bool BatchSettleOlmamis(NestPayCevap cevap) => cevap.ProcReturnCode == "96";

    /// <summary>Altyapıya göre AUTH/VOID/REFUND işlemini ilgili banka istemcisine yönlendirir.</summary>
    private async Task<NestPayCevap> BankaIslemiYapAsync(BankaPosAyarRow banka, string tip, string orderId,
        string? kartNo, string? cvv, string? expires, decimal tutar, int taksit, string? kartSahibi,
        string istemciIp, CancellationToken ct)
    {
        // The API password is decrypted on every call, even for Akbank, whose adapter uses the
        // store key instead.
        var apiPassword = _encryption.DecryptToString(banka.ApiPasswordEncrypted, banka.ApiPasswordNonce, banka.ApiPasswordTag);
        var kimlik = new NestPayKimlik(banka.GatewayUrl, banka.ClientId, banka.ApiUser, apiPassword);
        // Dispatches on the infrastructure string. VAKIF_VPOS and ZIRAAT_POS throw
        // NotSupportedException and an unknown value throws InvalidOperationException, so callers
        // get an exception rather than a failed response.
        switch (banka.Altyapi)
        {
            case "NESTPAY":
                // Only NestPay accepts AUTH as well as VOID and REFUND; the other adapters below
                // accept only VOID and REFUND.
                return tip switch
                {
                    "AUTH" => await _nestPay.AuthAsync(new NestPayAuthIstek(kimlik, orderId, kartNo, cvv, expires,
                        tutar, taksit, kartSahibi, istemciIp), ct),
                    "VOID" => await _nestPay.VoidAsync(new NestPayVoidIstek(kimlik, orderId), ct),
                    "REFUND" => await _nestPay.RefundAsync(new NestPayRefundIstek(kimlik, orderId, tutar), ct),
                    _ => throw new InvalidOperationException("Bilinmeyen işlem tipi: " + tip),
                };
            case "QNB_VPOS":
                return await QnbIslemiYapAsync(banka, tip, orderId, apiPassword, tutar, ct);
            case "AKBANK_POS":
                return await AkbankIslemiYapAsync(banka, tip, orderId, tutar, ct);
            case "KUVEYT_VPOS":
                return await KuveytIslemiYapAsync(banka, tip, orderId, apiPassword, tutar, ct);
            case "VAKIF_VPOS":
                throw new NotSupportedException("VakıfBank VPOS adapter henüz yok (Faz 3'te eklenecek).");
            case "ZIRAAT_POS":
                throw new NotSupportedException("Ziraat POS adapter henüz yok (Faz 4'te eklenecek).");
            default:
                throw new InvalidOperationException("Bilinmeyen altyapı: " + banka.Altyapi);
        }
    }

    private async Task<NestPayCevap> QnbIslemiYapAsync(BankaPosAyarRow banka, string tip, string orderId,
        string userPass, decimal tutar, CancellationToken ct)
    {
        // QNB uses the XML gateway address derived from the stored gateway URL, the decrypted API
        // password as the user password, and an empty final credential.
        var kimlik = new QnbVposKimlik(QnbXmlGateUrl(banka.GatewayUrl), banka.ClientId, banka.ApiUser, userPass, string.Empty);
        QnbVposCevap cevap;
        switch (tip)
        {
            case "VOID":
                cevap = await _qnbVpos.VoidAsync(new QnbVposVoidIstek(kimlik, orderId), ct);
                break;
            case "REFUND":
                cevap = await _qnbVpos.RefundAsync(new QnbVposRefundIstek(kimlik, orderId, tutar), ct);
                break;
            default:
                throw new InvalidOperationException("QNB VPOS için desteklenmeyen işlem tipi: " + tip);
        }
        // The QNB answer is copied field by field into the NestPay response shape, so callers
        // handle every bank the same way.
        return new NestPayCevap(cevap.BasariliMi, cevap.AuthCode, cevap.TransId, cevap.HostRefNum,
            cevap.ProcReturnCode, cevap.ErrMsg, cevap.RawResponse);
    }

    private async Task<NestPayCevap> AkbankIslemiYapAsync(BankaPosAyarRow banka, string tip, string orderId,
        decimal tutar, CancellationToken ct)
    {
        // Akbank signs with the store key rather than the API password.
        var storeKey = _encryption.DecryptToString(banka.StoreKeyEncrypted, banka.StoreKeyNonce, banka.StoreKeyTag);
        var kimlik = new AkbankPosKimlik(banka.GatewayUrl, banka.ClientId, banka.ApiUser, storeKey);
        var s2sUrl = AkbankS2sUrl(banka.GatewayUrl);
        AkbankPosIslemSonuc sonuc;
        switch (tip)
        {
            case "VOID":
                sonuc = await _akbankPos.IptalAsync(kimlik, s2sUrl, orderId, ct);
                break;
            case "REFUND":
                sonuc = await _akbankPos.IadeAsync(kimlik, s2sUrl, orderId, tutar, ct);
                break;
            default:
                throw new InvalidOperationException("Akbank POS için desteklenmeyen işlem tipi: " + tip);
        }
        // Akbank returns no auth code, transaction id or host reference here. They stay null, and
        // the void path then falls back to the stored values.
        return new NestPayCevap(sonuc.BasariliMi, null, null, null, sonuc.ResponseCode, sonuc.Mesaj, sonuc.RawResponse);
    }

    private async Task<NestPayCevap> KuveytIslemiYapAsync(BankaPosAyarRow banka, string tip, string orderId,
        string apiPassword, decimal tutar, CancellationToken ct)
    {
        // Kuveyt Türk needs the original bank references, so the payment row is read again here
        // even though the caller already has it.
        var orijinal = await _repo.GetOdemeAsync(orderId, ct)
            ?? throw new InvalidOperationException("Kuveyt Türk iptal/iade: orijinal tahsilat bulunamadı (" + orderId + ").");
        var storeKey = _encryption.DecryptToString(banka.StoreKeyEncrypted, banka.StoreKeyNonce, banka.StoreKeyTag);
        var kimlik = KuveytKimlik(banka, storeKey, apiPassword);

        KuveytTurkIslemTipi islemTipi;
        decimal islemTutari;
        switch (tip)
        {
            // A void always reverses the original full amount; the tutar argument is not used for
            // VOID.
            case "VOID":
                islemTipi = KuveytTurkIslemTipi.SaleReversal;
                islemTutari = orijinal.Tutar;
                break;
            case "REFUND":
                // Önceki iade yoksa ve tutar tamamsa tam iade, aksi halde kısmi iade.
                var oncekiIade = await _repo.ToplamBasariliIadeAsync(orderId, ct);
                // Example: an original of 250.00, no earlier refund and tutar 250.00 gives
                // Drawback; any earlier refund or any smaller amount gives PartialDrawback.
                islemTipi = oncekiIade == 0 && tutar == orijinal.Tutar
                    ? KuveytTurkIslemTipi.Drawback
                    : KuveytTurkIslemTipi.PartialDrawback;
                islemTutari = tutar;
                break;
            default:
                throw new InvalidOperationException("Kuveyt Türk için desteklenmeyen işlem tipi: " + tip);
        }

        // A missing bank transaction id is sent as an empty string; the host reference, auth code
        // and card BIN are passed as stored.
        return await _kuveytTurk.IptalIadeAsync(new KuveytTurkIptalIadeIstek(
            kimlik, islemTipi, orderId, orijinal.BankaTransId ?? string.Empty, islemTutari,
            orijinal.BankaHostRefNum, null, orijinal.BankaAuthCode, orijinal.KartBin), ct);
    }

    /// <summary>
    /// Builds the Kuveyt Türk identity from the settings row plus the given customerId and
    /// password; callers in this class pass the decrypted store key as customerId.
    /// </summary>
    private static KuveytTurkKimlik KuveytKimlik(BankaPosAyarRow banka, string customerId, string password) =>
        new(banka.GatewayUrl, banka.ClientId, customerId, banka.ApiUser, password);

    /// <summary>
    /// Same identity, but the password is the API password decrypted from the settings row.
    /// </summary>
    private KuveytTurkKimlik KuveytKimlik(BankaPosAyarRow banka, string customerId) =>
        KuveytKimlik(banka, customerId,
            _encryption.DecryptToString(banka.ApiPasswordEncrypted, banka.ApiPasswordNonce, banka.ApiPasswordTag));

    /// <summary>
    /// Kuveyt Türk 3D dönüşü: HashData varsa doğrulanır. HashData yoksa yalnızca başarısız
    /// (00 dışı) yanıt kabul edilir; hash'siz bir başarı bildirimine güvenilmez.
    /// </summary>
    private bool KuveytAuthGuvenilirMi(KuveytTurkAuthCevap auth, BankaPosAyarRow banka, string customerId)
    {
        // Example without HashData: ResponseCode "05" is accepted as a trustworthy failure, while
        // "00" and an empty code are refused.
        if (!string.IsNullOrEmpty(auth.HashData))
            return _kuveytTurk.AuthHashDogru(auth, KuveytKimlik(banka, customerId));
        return !string.IsNullOrEmpty(auth.ResponseCode) && auth.ResponseCode != "00";
    }

    /// <summary>
    /// Thin wrappers around PosGatewayUrl that derive each endpoint from the single stored gateway
    /// URL.
    /// </summary>
    private static string AkbankS2sUrl(string gatewayUrl) => PosGatewayUrl.AkbankS2s(gatewayUrl);

    private static string Qnb3dHostUrl(string gatewayUrl) => PosGatewayUrl.Qnb3dHost(gatewayUrl);

    private static string QnbXmlGateUrl(string gatewayUrl) => PosGatewayUrl.QnbXmlGate(gatewayUrl);

    private static string Qnb3dPayUrl(string gatewayUrl) => PosGatewayUrl.Qnb3dPay(gatewayUrl);

    /// <summary>
    /// Steps run in order: request validation, bank checks, installment ceiling, commission, row
    /// insert, form building. A failure before the insert leaves no row behind.
    /// </summary>
    public async Task<Odeme3dBaslatYanitDto> Odeme3dBaslatAsync(OdemeBaslatIstekDto istek, int kullaniciId,
        string istemciIp, string publicBaseUrl, bool komisyonYansitilsin, bool portalMusterisi,
        CancellationToken ct = default)
    {
        // The cheap request checks run before any repository call.
        ValidateBaslat(istek);

        var banka = await _repo.GetBankaAyarAsync(istek.BankaPosAyarId, ct)
            ?? throw new ArgumentException($"Banka POS ayarı bulunamadı (id: {istek.BankaPosAyarId}).");
        if (!banka.Aktif) throw new ArgumentException($"{banka.BankaAdi} POS ayarı pasif.");
        // The bank's own maximum is checked first; the ceiling logic below may lower it further.
        if (istek.Taksit > banka.MaxTaksit)
            throw new ArgumentException($"{banka.BankaAdi} en fazla {banka.MaxTaksit} taksite izin verir.");
        // Only four infrastructures can run 3D here, although ValidateUpsert also accepts
        // VAKIF_VPOS and ZIRAAT_POS as stored settings.
        if (banka.Altyapi is not ("NESTPAY" or "QNB_VPOS" or "AKBANK_POS" or "KUVEYT_VPOS"))
            throw new ArgumentException(
                "3D akış şu an NESTPAY, QNB_VPOS, AKBANK_POS ve KUVEYT_VPOS altyapılarında desteklenir (mevcut: " + banka.Altyapi + ").");

        // Taksit tavanı: portal müşterisinde portal tavan kümesi, diğer çağrılarda sabit tavan;
        // her ikisi de banka limitine kırpılır.
        const int taksitMax = 9;
        // Single-payment requests skip the ceiling logic entirely.
        if (istek.Taksit > 1)
        {
            int tavan;
            if (portalMusterisi)
            {
                var kume = await _repo.PortalTavanKumesiAsync(kullaniciId, ct);
                var acquirerOzel = false;
                if (kume.Bankalar.Count > 0)
                {
                    // Banka-özel kural yalnız kartı basan banka POS bankasıyla aynıysa uygulanır.
                    var bin = await BinSorgulaAsync(istek.Pan ?? string.Empty, ct);
                    // acquirerOzel is true only when the card was recognized and its issuing bank
                    // code equals this POS bank's code, ignoring case. A missing PAN gives an
                    // unrecognized result, so the general rule applies.
                    acquirerOzel = bin.Taninan && string.Equals(bin.BankaKod, banka.BankaKodu,
                        StringComparison.OrdinalIgnoreCase);
                    if (!acquirerOzel)
                    {
                        _logger.LogInformation(
                            "Portal taksit tavanı: banka-özel satır uygulanmadı (acquirer={Acquirer}, issuer={Issuer}) — genel satıra inildi.",
                            banka.BankaKodu, bin.BankaKod ?? "?");
                    }
                }
                // Resolves the portal ceiling for this bank, using the bank-specific rule only
                // when acquirerOzel is set, then caps it at the bank limit.
                tavan = PortalTaksitTavani.Kirp(kume.Coz(banka.BankaKodu, acquirerOzel), banka.MaxTaksit);
            }
            else
            {
                // Callers outside the portal get the fixed ceiling of 9, also capped at the bank's
                // limit.
                tavan = PortalTaksitTavani.Kirp(taksitMax, banka.MaxTaksit);
            }
            // Going over the ceiling throws a dedicated exception that carries the allowed
            // maximum.
            if (istek.Taksit > tavan)
                throw new TaksitTavaniAsildiException(tavan);
        }

        // Komisyon dahil satış: müşteriye tanımlı oran varsa bankadan çekilen tutar oranca artırılır.
        var taban = istek.Tutar;
        // Commission rules are resolved only when the caller asks; otherwise the charge equals the
        // requested amount and the rate is zero.
        var (komisyonDahil, komisyonOran) = komisyonYansitilsin
            ? await _repo.ResolveKomisyonDahilAsync(istek.CariKod, kullaniciId, istek.Taksit, banka.Id, ct)
            : (false, 0m);
        // Example: taban 99.99 at 1.5 percent gives 99.99 × 1.015 = 101.48985, rounded half away
        // from zero to 101.49.
        var tutar = komisyonDahil
            ? Math.Round(taban * (1m + komisyonOran / 100m), 2, MidpointRounding.AwayFromZero)
            : taban;
        // The request check capped the base amount; this check repeats the cap after commission,
        // so 990000 at 2 percent (1009800) is rejected here.
        if (tutar > 1_000_000m) throw new ArgumentException("Komisyon dahil tutar 1.000.000 TL sınırını aşıyor.");

        // Order ids are the TS prefix followed by 18 upper-case hex characters.
        var orderId = OrderIdUret();
        var baseUrl = publicBaseUrl.TrimEnd('/');
        // Success and failure return to the same callback route; Process3dCallbackAsync decides
        // the outcome, not the URL the bank used.
        var okUrl = baseUrl + "/pos/odeme/3d-donus";
        var failUrl = baseUrl + "/pos/odeme/3d-donus";
        var expiresAt = DateTime.UtcNow.Add(ThreeDSessionTimeout);

        // Önce DB satırı — sonra form üretilir. Üretim hatasında oturum hemen red ile kapatılır.
        await _repo.Insert3dHazirlikAsync(new Odeme3dHazirlikRow(
            orderId, banka.Id, istek.CariKod, istek.CariUnvan, istek.PlasiyerKod, kullaniciId,
            tutar, istek.Taksit, expiresAt, istemciIp,
            NullIfBlank(istek.KartSahibi), NullIfBlank(istek.SrmrkKodu),
            KomisyonDahil: komisyonDahil,
            KomisyonOran: komisyonDahil ? komisyonOran : null,
            TabanTutar: komisyonDahil ? taban : null), ct);

        string html;
        try
        {
            // Form building may call the bank. Any exception closes the row as rejected before it
            // is rethrown, so a pending row is not left waiting for a callback that never comes.
            html = await Uc3dFormUretAsync(istek, banka, orderId, tutar, okUrl, failUrl, istemciIp, ct);
        }
        catch (Exception ex)
        {
            // For QNB and Kuveyt Türk rejections the row was already closed with the bank code
            // inside Uc3dFormUretAsync; this call repeats the close with only the message.
            await Baslat3dRedKapatAsync(orderId, ex.Message, null, ct);
            // A bare throw keeps the original exception and its stack trace for the caller.
            throw;
        }

        _logger.LogInformation(
            "3D oturum başlatıldı: order={OrderId} banka={Banka} cari={Cari} tutar={Tutar:F2} komisyonDahil={Kd} (taban={Taban:F2} oran={Oran})",
            orderId, banka.BankaKodu, istek.CariKod, tutar, komisyonDahil, taban, komisyonOran);
        // Besides the form HTML, the caller gets the per-order success and error pages and the
        // expiry time.
        return new Odeme3dBaslatYanitDto
        {
            OrderId = orderId,
            Html3dForm = html,
            BasariUrl = baseUrl + "/pos/odeme/3d-tamam/" + orderId,
            HataUrl = baseUrl + "/pos/odeme/3d-hata/" + orderId,
            ExpiresAt = expiresAt,
        };
    }

    /// <summary>
    /// 3D başlatma reddinde hazırlık satırı red olarak kapatılır. Kapatma hatası yutulur
    /// (satır BEKLIYOR'da kalır); asıl red çağırana ulaşır.
    /// </summary>
    private async Task Baslat3dRedKapatAsync(string orderId, string mesaj, string? procCode,
        CancellationToken ct)
    {
        try
        {
            // procCode is null when this is called from the general catch in Odeme3dBaslatAsync.
            await _repo.Update3dBaslatRedAsync(orderId, mesaj, procCode, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "3D red satırı kapatılamadı (order={OrderId}); satır BEKLIYOR'da kaldı, sweeper toplayacak.", orderId);
        }
    }

    /// <summary>
    /// Builds the HTML the browser must post to the bank. QNB and Kuveyt Türk obtain it from an
    /// awaited client call; Akbank and NestPay build it through a synchronous client call.
    /// </summary>
    private async Task<string> Uc3dFormUretAsync(OdemeBaslatIstekDto istek, BankaPosAyarRow banka,
        string orderId, decimal tutar, string okUrl, string failUrl, string istemciIp, CancellationToken ct)
    {
        // The store key is decrypted for every infrastructure, and each branch puts it in its
        // identity.
        var storeKey = _encryption.DecryptToString(banka.StoreKeyEncrypted, banka.StoreKeyNonce, banka.StoreKeyTag);
        // Each branch that posts card data validates the card fields first, so Expiry and Cvv2 are
        // non-null where they are used with !.
        if (banka.Altyapi == "QNB_VPOS")
        {
            // QNB: 3D Pay başlatma isteği, banka ACS formunu döner.
            ValidateKart(istek);
            var userPass = _encryption.DecryptToString(banka.ApiPasswordEncrypted, banka.ApiPasswordNonce, banka.ApiPasswordTag);
            var sonuc = await _qnbVpos.Initiate3dPayAsync(new QnbVpos3dPayIstek(
                new QnbVpos3dPayKimlik(Qnb3dPayUrl(banka.GatewayUrl), banka.ClientId, banka.ApiUser, userPass, storeKey),
                orderId, tutar, istek.Taksit,
                new string((istek.Pan ?? string.Empty).Where(char.IsDigit).ToArray()),
                istek.Expiry!, istek.Cvv2!, okUrl, failUrl,
                istek.CariUnvan, istemciIp), ct);
            if (!sonuc.BasariliMi)
            {
                var redMesaj = sonuc.HataMesaji ?? "QNB 3D Pay başlatılamadı.";
                _logger.LogWarning("3D başlatma reddedildi: order={OrderId} banka={Banka} cari={Cari} proc={Proc} mesaj={Mesaj}",
                    orderId, banka.BankaKodu, istek.CariKod, sonuc.ProcReturnCode, redMesaj);
                // The row is closed with the bank's code before the ArgumentException carrying the
                // bank message reaches the caller.
                await Baslat3dRedKapatAsync(orderId, redMesaj, sonuc.ProcReturnCode, ct);
                throw new ArgumentException(redMesaj);
            }
            return sonuc.AcsHtml;
        }
        if (banka.Altyapi == "AKBANK_POS")
        {
            // Akbank: kart bilgili 3D Pay formu.
            ValidateKart(istek);
            return _akbankPos.Build3dPayForm(new AkbankPos3dPayIstek(
                new AkbankPosKimlik(banka.GatewayUrl, banka.ClientId, banka.ApiUser, storeKey),
                orderId, tutar,
                new string((istek.Pan ?? string.Empty).Where(char.IsDigit).ToArray()),
                istek.Expiry!, istek.Cvv2!, okUrl, failUrl, istek.Taksit, "TR"));
        }
        if (banka.Altyapi == "KUVEYT_VPOS")
        {
            // Kuveyt Türk: 3D başlatma ACS formunu döner; provizyon 3D dönüşünde alınır.
            ValidateKart(istek);
            var kuveytSonuc = await _kuveytTurk.Initiate3dAsync(new KuveytTurk3dIstek(
                KuveytKimlik(banka, storeKey),
                orderId, tutar, istek.Taksit,
                new string((istek.Pan ?? string.Empty).Where(char.IsDigit).ToArray()),
                istek.Expiry!, istek.Cvv2!,
                NullIfBlank(istek.KartSahibi),
                okUrl, failUrl, istemciIp), ct);
            if (!kuveytSonuc.BasariliMi)
            {
                var redMesaj = kuveytSonuc.HataMesaji ?? "Kuveyt Türk 3D başlatılamadı.";
                _logger.LogWarning("3D başlatma reddedildi: order={OrderId} banka={Banka} cari={Cari} kod={Kod} mesaj={Mesaj}",
                    orderId, banka.BankaKodu, istek.CariKod, kuveytSonuc.ProcReturnCode, redMesaj);
                await Baslat3dRedKapatAsync(orderId, redMesaj, kuveytSonuc.ProcReturnCode, ct);
                throw new ArgumentException(redMesaj);
            }
            return kuveytSonuc.AcsHtml;
        }
        // For NestPay, a supplied PAN selects the form that carries card data; the API path
        // segment is replaced with the 3D gate path, ignoring case.
        if (!string.IsNullOrWhiteSpace(istek.Pan))
        {
            ValidateKart(istek);
            return _nestPay.Build3dPayForm(new NestPay3dPayIstek(
                new NestPay3dKimlik(banka.GatewayUrl.Replace("/fim/api", "/fim/est3Dgate", StringComparison.OrdinalIgnoreCase),
                    banka.ClientId, storeKey),
                orderId, tutar, istek.Taksit,
                new string((istek.Pan ?? string.Empty).Where(char.IsDigit).ToArray()),
                istek.Expiry!, istek.Cvv2!, okUrl, failUrl, istek.CariUnvan, istemciIp));
        }
        // Kart bilgisi yoksa kart banka sayfasında girilir.
        return _nestPay.Build3dPayHostingForm(new NestPay3dHostingIstek(
            new NestPay3dKimlik(banka.GatewayUrl.Replace("/fim/api", "/fim/est3Dgate", StringComparison.OrdinalIgnoreCase),
                banka.ClientId, storeKey),
            orderId, tutar, istek.Taksit, okUrl, failUrl, istek.CariUnvan, istemciIp));
    }

    /// <summary>
    /// Bankanın 3D dönüş POST'unu işler: hash doğrulanır, altyapıya göre sonuç okunur,
    /// ödeme satırı güncellenir; başarıda Mikro makbuzu kesilir ve portal bildirimi yapılır.
    /// </summary>
    public async Task<Process3dCallbackResult?> Process3dCallbackAsync(
        IReadOnlyDictionary<string, string> formData, string publicBaseUrl,
        CancellationToken ct = default)
    {
        // Kuveyt Türk's response format is tried first. When it is not recognized, the order id is
        // the first non-empty value among the listed form keys.
        var authCevap = _kuveytTurk.AuthCevabiOku(formData);
        var orderId = authCevap is null
            ? FirstNonEmpty(formData, "oid", "OrderId", "MerchantOrderId", "MrcOrderId", "orderId")
            : authCevap.MerchantOrderId ?? string.Empty;
        // A callback with no order id, or with an unknown one, returns null so the caller can
        // ignore it; no row is touched.
        if (string.IsNullOrEmpty(orderId))
        {
            _logger.LogWarning("3D callback'te order id yok; ignore.");
            return null;
        }

        var detay = await _repo.GetOdemeAsync(orderId, ct);
        if (detay is null)
        {
            _logger.LogWarning("3D callback bilinmeyen order_id: {OrderId}", orderId);
            return null;
        }

        // A payment whose bank settings cannot be found throws instead of returning null.
        var banka = await _repo.GetBankaAyarAsync(detay.BankaPosAyarId, ct)
            ?? throw new InvalidOperationException("Callback için banka ayarı bulunamadı.");

        var storeKey = _encryption.DecryptToString(banka.StoreKeyEncrypted, banka.StoreKeyNonce, banka.StoreKeyTag);
        // Each infrastructure checks with its own rules, and any other value, NESTPAY included,
        // falls back to the NestPay hash check. Kuveyt Türk passes only when its response was
        // parsed and judged trustworthy.
        var hashGecerli = banka.Altyapi switch
        {
            "QNB_VPOS" => _qnbVpos.Verify3dResponseHash(formData,
                new QnbVpos3dKimlik(Qnb3dHostUrl(banka.GatewayUrl), banka.ClientId, banka.ApiUser, storeKey),
                orderId),
            "AKBANK_POS" => _akbankPos.Verify3dCallbackHash(formData, storeKey),
            "KUVEYT_VPOS" => authCevap is not null && KuveytAuthGuvenilirMi(authCevap, banka, storeKey),
            _ => _nestPay.Verify3dCallbackHash(formData, storeKey),
        };
        if (!hashGecerli)
        {
            // Doğrulanamayan dönüşe güvenilmez; satır olduğu gibi bırakılır.
            _logger.LogWarning("3D callback hash doğrulanamadı — durum DEĞİŞTİRİLMEDİ (BEKLIYOR korunur): order={OrderId} banka={Banka}",
                orderId, banka.BankaKodu);
            // The client is sent to the error page while the row keeps its current status.
            var baseUrl = publicBaseUrl.TrimEnd('/');
            return new Process3dCallbackResult(
                baseUrl + "/pos/odeme/3d-hata/" + orderId, false, orderId);
        }

        // Defaults are read with NestPay field names; the branches below overwrite them where a
        // bank uses other names.
        var procReturnCode = formData.GetValueOrDefault("ProcReturnCode");
        var authCode = formData.GetValueOrDefault("AuthCode");
        var transId = formData.GetValueOrDefault("TransId");
        var hostRefNum = formData.GetValueOrDefault("HostRefNum");
        // kartHolder is both searched for card digits and stored as the raw callback; Kuveyt Türk
        // replaces it with an enriched copy.
        var kartHolder = formData;

        bool threeDOk; bool authOk; string? errMsg; string? sessionId;
        // Kuveyt Türk: 3D doğrulaması yalnız ResponseCode "00" ve MD dolu ise geçerlidir;
        // ardından provizyon ayrıca alınır.
        if (banka.Altyapi == "KUVEYT_VPOS" && authCevap is not null)
        {
            // 3D counts as passed only with ResponseCode 00 and a non-empty MD. Authorization
            // stays false until the separate provision call succeeds.
            threeDOk = authCevap.ResponseCode == "00" && !string.IsNullOrEmpty(authCevap.Md);
            authOk = false;
            errMsg = authCevap.ResponseMessage;
            sessionId = authCevap.BankaOrderId;
            procReturnCode = authCevap.ResponseCode;
            if (threeDOk)
            {
                // A repeated callback after the row has left HAZIRLANDI is redirected by the
                // stored status, so BASARILI goes to the success page; no second provision is
                // requested.
                if (detay.Durum != "HAZIRLANDI")
                {
                    // Tekrarlanan dönüşte provizyon ikinci kez alınmaz.
                    _logger.LogWarning("Kuveyt Türk 3D callback tekrarı — provizyon atlanıyor: order={OrderId} durum={Durum}",
                        orderId, detay.Durum);
                    var tekBaseUrl = publicBaseUrl.TrimEnd('/');
                    var oncedenBasarili = detay.Durum == "BASARILI";
                    return new Process3dCallbackResult(
                        oncedenBasarili
                            ? tekBaseUrl + "/pos/odeme/3d-tamam/" + orderId
                            : tekBaseUrl + "/pos/odeme/3d-hata/" + orderId,
                        oncedenBasarili,
                        orderId);
                }
                // The provision uses the stored amount and installment count, not values from the
                // callback, together with the MD from the 3D step.
                var provizyon = await _kuveytTurk.ProvizyonAsync(new KuveytTurkProvizyonIstek(
                    KuveytKimlik(banka, storeKey),
                    orderId, detay.Tutar, detay.Taksit, authCevap.Md!), ct);
                // An unknown provision outcome leaves the row untouched and sends the client to
                // the error page.
                if (provizyon.Belirsiz)
                {
                    // Provizyon sonucu bilinmiyor: satır değiştirilmez, elle doğrulama gerekir.
                    _logger.LogError("Kuveyt Türk provizyon BELİRSİZ — banka çekmiş olabilir, satır değiştirilmedi, ELLE DOĞRULAYIN: order={OrderId} tutar={Tutar:F2}",
                        orderId, detay.Tutar);
                    return new Process3dCallbackResult(
                        publicBaseUrl.TrimEnd('/') + "/pos/odeme/3d-hata/" + orderId, false, orderId);
                }
                authOk = provizyon.BasariliMi;
                // The provision code replaces the 3D code when present, so the stored code
                // describes the final step.
                procReturnCode = provizyon.ResponseCode ?? procReturnCode;
                if (authOk)
                {
                    // On approval, the provision number, bank order id and RRN replace the 3D
                    // values, and any earlier error message is cleared.
                    authCode = provizyon.ProvisionNumber;
                    transId = provizyon.BankaOrderId;
                    hostRefNum = provizyon.Rrn;
                    errMsg = null;
                    // An approved amount that differs from the requested one is only logged; the
                    // status decision below does not change.
                    if (provizyon.OnayliTutar is { } onayli && onayli != detay.Tutar)
                    {
                        _logger.LogError(
                            "Kuveyt Türk onaylanan tutar GÖNDERİLENDEN FARKLI — elle kontrol: order={OrderId} gonderilen={Gonderilen:F2} onaylanan={Onayli:F2}",
                            orderId, detay.Tutar, onayli);
                    }
                }
                else
                {
                    errMsg = provizyon.Mesaj ?? errMsg;
                }
                // Provizyon cevabındaki kart ve kod bilgileri kayda eklenir.
                var provizyonForm = new Dictionary<string, string>(formData, StringComparer.OrdinalIgnoreCase);
                // Keys are added case-insensitively. CardMask set here is the first key that
                // MaskeliPandanKartCikar reads, so the provision's masked card wins.
                if (!string.IsNullOrEmpty(provizyon.MaskeliKart)) provizyonForm["CardMask"] = provizyon.MaskeliKart;
                if (!string.IsNullOrEmpty(provizyon.Stan)) provizyonForm["KtStan"] = provizyon.Stan;
                if (!string.IsNullOrEmpty(provizyon.ResponseCode)) provizyonForm["KtProvizyonKodu"] = provizyon.ResponseCode;
                if (!string.IsNullOrEmpty(provizyon.Mesaj)) provizyonForm["KtProvizyonMesaji"] = provizyon.Mesaj;
                kartHolder = provizyonForm;
            }
        }
        else if (banka.Altyapi == "AKBANK_POS")
        {
            // Akbank: 3D ve ödeme sonucu tek responseCode ile gelir (VPS-0000 = başarılı).
            var akbank = formData.GetValueOrDefault("responseCode");
            // The comparison ignores case, so "vps-0000" also matches; any other value rejects
            // both 3D and authorization.
            var onay = string.Equals(akbank, "VPS-0000", StringComparison.OrdinalIgnoreCase);
            threeDOk = onay;
            authOk = onay;
            // Akbank's lower-case field names are preferred, with the NestPay-named values read
            // above as fallback.
            authCode = formData.GetValueOrDefault("authCode") ?? authCode;
            hostRefNum = formData.GetValueOrDefault("rrn") ?? hostRefNum;
            procReturnCode = akbank;
            // FirstNonEmpty gives an empty string rather than null when nothing is found. The
            // status message below treats whitespace as missing and uses its default text.
            errMsg = FirstNonEmpty(formData, "responseMessage", "hostMessage", "ErrMsg");
            sessionId = FirstNonEmpty(formData, "txnId", "orderId");
        }
        else if (banka.Altyapi == "QNB_VPOS")
        {
            // QNB 3D Pay dönüşü: 3DStatus 1/2/3/4 = 3D doğrulandı; ödeme ProcReturnCode ile.
            var qnb = formData.GetValueOrDefault("3DStatus");
            // A 3DStatus of 1 to 4 counts as verified; any other or missing value means 3D failed.
            var stats = qnb is "1" or "2" or "3" or "4";
            threeDOk = stats;
            authOk = procReturnCode == "00";
            errMsg = FirstNonEmpty(formData, "ErrMsg", "ErrorMessage", "BankInternalResponseMessage");
            // The bank transaction id is stored as the session id when present, otherwise the
            // order id.
            sessionId = transId ?? orderId;
        }
        else
        {
            // NestPay passes 3D on mdStatus 1–4; authorization needs both Response Approved (any
            // case) and ProcReturnCode 00.
            var giriste = formData.GetValueOrDefault("Response");
            var mdStatus = formData.GetValueOrDefault("mdStatus");
            var statu = mdStatus is "1" or "2" or "3" or "4";
            threeDOk = statu;
            authOk = string.Equals(giriste, "Approved", StringComparison.OrdinalIgnoreCase) && procReturnCode == "00";
            errMsg = formData.GetValueOrDefault("ErrMsg");
            sessionId = formData.GetValueOrDefault("md");
        }

        string yeniDurum;
        string yeni3dDurum;
        string durumMesaji;
        // Three outcomes. Both steps pass: BASARILI and DOGRULANDI. 3D fails: both REDDEDILDI,
        // whatever authorization said. 3D passes but payment fails: REDDEDILDI with 3D status
        // DOGRULANDI.
        if (threeDOk && authOk)
        {
            yeniDurum = "BASARILI";
            yeni3dDurum = "DOGRULANDI";
            durumMesaji = "Tahsilat onaylandı";
        }
        else if (!threeDOk)
        {
            yeniDurum = "REDDEDILDI";
            yeni3dDurum = "REDDEDILDI";
            durumMesaji = !string.IsNullOrWhiteSpace(errMsg) ? errMsg : "3D doğrulama başarısız";
        }
        else
        {
            // 3D doğrulandı ama ödeme reddedildi.
            yeniDurum = "REDDEDILDI";
            yeni3dDurum = "DOGRULANDI";
            durumMesaji = !string.IsNullOrWhiteSpace(errMsg) ? errMsg : "Tahsilat reddedildi";
        }

        // Card details come from the same fields that are serialized for storage below.
        var (kart4, bin6, kartTipi) = MaskeliPandanKartCikar(kartHolder);

        // Blank strings are stored as null; the repository returns how many rows it changed.
        var affected = await _repo.Update3dCallbackAsync(new Odeme3dCallbackRow(
            orderId, yeniDurum, yeni3dDurum,
            NullIfBlank(authCode), NullIfBlank(transId), NullIfBlank(hostRefNum),
            NullIfBlank(procReturnCode),
            durumMesaji,
            SerializeFormData(kartHolder), kart4, bin6, kartTipi, NullIfBlank(sessionId)), ct);

        _logger.LogInformation("3D callback işlendi: order={OrderId} durum={Durum} 3d={Durum3D} banka={Banka} etkilenen={Affected}",
            orderId, yeniDurum, yeni3dDurum, banka.BankaKodu, affected);

        // The receipt and notification run only for a successful result that changed a row, so an
        // update that touched nothing triggers neither.
        if (yeniDurum == "BASARILI" && affected > 0)
        {
            // Başarılı tahsilat için Mikro tahsilat makbuzu kesilir; hata tahsilatı etkilemez.
            try
            {
                // A null receipt number means the receipt was skipped, not that it failed.
                // Exceptions are logged and do not change the BASARILI status.
                var makbuz = await _repo.CreateMikroTahsilatMakbuzuAsync(orderId, null, ct);
                if (makbuz is not null)
                    _logger.LogInformation(
                        "Otomatik tahsilat makbuzu kesildi: order={OrderId} seri=TS no={No}", orderId, makbuz);
                else
                    _logger.LogWarning(
                        "Otomatik makbuz atlandı (zaten kesilmiş ya da banka mikro_kasa_hizkod eşlemesi yok): order={OrderId}",
                        orderId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Otomatik tahsilat makbuzu KESİLEMEDİ (tahsilat BAŞARILI, mikro_aktarildi=0 kaldı, manuel aktarım gerekir): order={OrderId}",
                    orderId);
            }

            // The notification is awaited outside the try block, so an exception from it reaches
            // the caller after the row and receipt are already written.
            await _portalKartBildirimi.BildirAsync(orderId, ct);
        }

        var baseUrl2 = publicBaseUrl.TrimEnd('/');
        // The redirect follows the final status: the success page only for BASARILI.
        var redirect = yeniDurum == "BASARILI"
            ? baseUrl2 + "/pos/odeme/3d-tamam/" + orderId
            : baseUrl2 + "/pos/odeme/3d-hata/" + orderId;
        return new Process3dCallbackResult(redirect, yeniDurum == "BASARILI", orderId);
    }

    /// <summary>
    /// Called only on paths that post card data to the bank; the hosted NestPay form does not call
    /// it.
    /// </summary>
    private static void ValidateKart(OdemeBaslatIstekDto istek)
    {
        // Kart numarasındaki rakam dışı karakterler ayıklanır; 13-19 hane beklenir.
        var pan = new string((istek.Pan ?? string.Empty).Where(char.IsDigit).ToArray());
        // The count is taken after stripping: "4543 6012 3456 7890" has 16 digits and passes.
        if (pan.Length is < 13 or > 19)
            throw new ArgumentException("Kart numarası 13-19 hane olmalı.");
        var exp = istek.Expiry ?? string.Empty;
        // The expiry must be exactly four digit characters, MMYY with no separator. Unlike the PAN
        // it is not stripped, so a slash makes it five characters and it fails.
        if (exp.Length != 4 || !exp.All(char.IsDigit))
            throw new ArgumentException("SKT 4 hane (AAYY) olmalı.");
        var cvv = istek.Cvv2 ?? string.Empty;
        // The CVV must be three or four digits, and nothing is stripped.
        if (cvv.Length is < 3 or > 4 || !cvv.All(char.IsDigit))
            throw new ArgumentException("CVV 3-4 hane olmalı.");
    }

    /// <summary>
    /// Returns the value of the first key, in argument order, that exists and is non-empty; lookups
    /// use the dictionary's own key comparer.
    /// </summary>
    private static string FirstNonEmpty(IReadOnlyDictionary<string, string> formData, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (formData.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value))
                return value;
        }
        // Never returns null: when nothing matches the result is an empty string.
        return string.Empty;
    }

    /// <summary>
    /// The Guid "N" format is 32 hex digits; the first 18, upper-cased, after "TS" give a
    /// 20-character id.
    /// </summary>
    private static string OrderIdUret() =>
        "TS" + Guid.NewGuid().ToString("N").ToUpperInvariant()[..18];

    /// <summary>
    /// Guesses the scheme from the leading digits in a fixed order: "9792..." gives TROY, "37..."
    /// gives AMEX, and empty or unmatched input gives null.
    /// </summary>
    private static string? TespitKartTipi(string kartNo)
    {
        if (string.IsNullOrEmpty(kartNo)) return null;
        if (kartNo[0] == '4') return "VISA";
        if (kartNo[0] == '5') return "MASTERCARD";
        if (kartNo.StartsWith("65", StringComparison.Ordinal) || kartNo.StartsWith("9792", StringComparison.Ordinal))
            return "TROY";
        if (kartNo.StartsWith("34", StringComparison.Ordinal) || kartNo.StartsWith("37", StringComparison.Ordinal))
            return "AMEX";
        return null;
    }

    /// <summary>
    /// Request-level checks for the start flow; it is internal, so other code in the assembly can
    /// run them as well.
    /// </summary>
    internal static void ValidateBaslat(OdemeBaslatIstekDto istek)
    {
        if (istek.BankaPosAyarId <= 0)
            throw new ArgumentException("Banka seçimi zorunlu.");
        if (string.IsNullOrWhiteSpace(istek.CariKod))
            throw new ArgumentException("Cari kod zorunlu.");
        if (istek.CariKod.Length > 40)
            throw new ArgumentException("Cari kod en fazla 40 karakter olabilir.");
        if (istek.SrmrkKodu is { Length: > 25 })
            throw new ArgumentException("Sorumluluk merkezi kodu en fazla 25 karakter olabilir.");
        // The 1,000,000 limit applies to the base amount; the amount including commission is
        // checked separately in Odeme3dBaslatAsync.
        if (istek.Tutar <= 0 || istek.Tutar > 1_000_000m)
            throw new ArgumentException("Tutar 0 ile 1.000.000 arasında olmalı.");
        // Allowed range is 1–12 here; the bank's MaxTaksit and the ceiling narrow it later.
        if (istek.Taksit is < 1 or > 12)
            throw new ArgumentException("Taksit 1 ile 12 arasında olmalı.");
    }

    /// <summary>Banka dönüşündeki maskeli karttan son 4 hane, BIN ve kart tipini çıkarır.</summary>
    private static (string? Son4, string? Bin6, string? KartTipi) MaskeliPandanKartCikar(
        IReadOnlyDictionary<string, string> formData)
    {
        // Keys are tried in order (CardMask, MaskedPan, maskedCreditCard, maskedCardNumber, Pan),
        // and the first non-null value is used even if it is empty.
        var maskeli = formData.GetValueOrDefault("CardMask")
            ?? formData.GetValueOrDefault("MaskedPan")
            ?? formData.GetValueOrDefault("maskedCreditCard")
            ?? formData.GetValueOrDefault("maskedCardNumber")
            ?? formData.GetValueOrDefault("Pan");
        if (string.IsNullOrEmpty(maskeli)) return (null, null, null);
        // Example: "454360******1234" leaves "4543601234", which gives last four "1234" and, with
        // ten digits, BIN "454360"; "****1234" gives only the last four.
        var rakam = new string(maskeli.Where(char.IsDigit).ToArray());
        if (rakam.Length < 4) return (null, null, null);
        var son4 = rakam[^4..];
        var bin6 = rakam.Length >= 10 ? rakam[..6] : null;
        // A one-letter CardType code wins; otherwise the scheme is guessed from the remaining
        // digits.
        var kartTipi = KartTipiKodu(formData.GetValueOrDefault("CardType")) ?? TespitKartTipi(rakam);
        return (son4, bin6, kartTipi);
    }

    /// <summary>
    /// Trims and upper-cases the bank's single-letter type, so " v " gives VISA; null or any other
    /// code gives null.
    /// </summary>
    private static string? KartTipiKodu(string? code) => code?.Trim().ToUpperInvariant() switch
    {
        "M" => "MASTERCARD",
        "V" => "VISA",
        "T" => "TROY",
        "A" => "AMEX",
        _ => null,
    };

    /// <summary>
    /// Writes the fields as a flat JSON object with keys sorted case-insensitively, for example
    /// {"AuthCode":"123","oid":"TS..."}; every value becomes a string.
    /// </summary>
    private static string SerializeFormData(IReadOnlyDictionary<string, string> formData)
    {
        var sb = new StringBuilder("{");
        var ilk = true;
        foreach (var kv in formData.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (!ilk) sb.Append(',');
            sb.Append('"').Append(JsonEscape(kv.Key)).Append("\":\"").Append(JsonEscape(kv.Value)).Append('"');
            ilk = false;
        }
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// The backslash is escaped first, so the backslashes added for quotes and line breaks are not
    /// doubled; null becomes an empty string.
    /// </summary>
    private static string JsonEscape(string? s) =>
        (s ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Checks presence and length of each bank setting. Both secrets are required on every upsert
    /// because they are encrypted again each time.
    /// </summary>
    private static void ValidateUpsert(BankaPosUpsertDto istek)
    {
        if (string.IsNullOrWhiteSpace(istek.BankaKodu) || istek.BankaKodu.Length > 20)
            throw new ArgumentException("Banka kodu zorunlu (max 20 karakter).");
        if (string.IsNullOrWhiteSpace(istek.BankaAdi) || istek.BankaAdi.Length > 80)
            throw new ArgumentException("Banka adı zorunlu (max 80).");
        // The infrastructure is compared after trimming and upper-casing, the same way
        // UpsertBankaAsync stores it.
        var altyapi = istek.Altyapi?.Trim().ToUpperInvariant();
        if (altyapi is not ("NESTPAY" or "QNB_VPOS" or "VAKIF_VPOS" or "ZIRAAT_POS" or "AKBANK_POS" or "KUVEYT_VPOS"))
            throw new ArgumentException(
                "Altyapı NESTPAY, QNB_VPOS, VAKIF_VPOS, ZIRAAT_POS, AKBANK_POS veya KUVEYT_VPOS olmalı (gelen: " + istek.Altyapi + ").");
        if (string.IsNullOrWhiteSpace(istek.ClientId))
            throw new ArgumentException("ClientId zorunlu.");
        if (string.IsNullOrWhiteSpace(istek.StoreKey))
            throw new ArgumentException("StoreKey zorunlu.");
        if (string.IsNullOrWhiteSpace(istek.ApiUser))
            throw new ArgumentException("ApiUser zorunlu.");
        if (string.IsNullOrWhiteSpace(istek.ApiPassword))
            throw new ArgumentException("ApiPassword zorunlu.");
        // Only absolute URLs pass.
        if (string.IsNullOrWhiteSpace(istek.GatewayUrl) || !Uri.TryCreate(istek.GatewayUrl, UriKind.Absolute, out _))
            throw new ArgumentException("GatewayUrl geçerli bir URL olmalı.");
        if (istek.MaxTaksit is < 1 or > 12)
            throw new ArgumentException("MaxTaksit 1-12 arasında olmalı.");
    }

    /// <summary>
    /// Adds the card's issuing bank name when the stored BIN is recognized; rows without a BIN are
    /// returned unchanged.
    /// </summary>
    public async Task<OdemeDetayDto?> GetOdemeAsync(string orderId, CancellationToken ct = default)
    {
        var detay = await _repo.GetOdemeAsync(orderId, ct);
        if (detay is null || string.IsNullOrWhiteSpace(detay.KartBin)) return detay;
        var bin = await BinSorgulaAsync(detay.KartBin, ct);
        return KartBankasiniIsle(detay, bin);
    }

    /// <summary>BIN sorgusu kartın bankasını tanıdıysa detaya kart bankası adını ekler.</summary>
    public static OdemeDetayDto KartBankasiniIsle(OdemeDetayDto detay, PosBinSonucDto? bin)
    {
        if (bin is null || !bin.Taninan || string.IsNullOrWhiteSpace(bin.BankaAd)) return detay;
        // with creates a copy of the record, so the input detail is not modified.
        return detay with { KartBankasi = bin.BankaAd };
    }

    public async Task<OdemeListeleResponseDto> ListOdemelerAsync(OdemeListeleFiltre filtre, int sayfa, int sayfaBoyut,
        CancellationToken ct = default)
    {
        // Paging values are echoed back as given; the repository decides how they are applied.
        var (toplam, kayitlar) = await _repo.ListOdemelerAsync(filtre, sayfa, sayfaBoyut, ct);
        return new OdemeListeleResponseDto
        {
            ToplamSayi = toplam,
            Sayfa = sayfa,
            SayfaBoyut = sayfaBoyut,
            Kayitlar = kayitlar,
        };
    }

    public async Task<int> UpsertBankaAsync(BankaPosUpsertDto istek, CancellationToken ct = default)
    {
        ValidateUpsert(istek);
        // Each secret is encrypted separately and gets its own cipher text, nonce and tag in the
        // row.
        var storeKey = _encryption.EncryptString(istek.StoreKey);
        var apiPassword = _encryption.EncryptString(istek.ApiPassword);
        // An Id of null becomes 0. Codes and the infrastructure are stored trimmed and upper-case,
        // so later comparisons such as the Altyapi switches match.
        var row = new BankaPosAyarRow(
            istek.Id ?? 0,
            istek.BankaKodu.Trim().ToUpperInvariant(),
            istek.BankaAdi.Trim(),
            istek.Altyapi.Trim().ToUpperInvariant(),
            istek.ClientId.Trim(),
            storeKey.CipherText, storeKey.Nonce, storeKey.Tag,
            istek.ApiUser.Trim(),
            apiPassword.CipherText, apiPassword.Nonce, apiPassword.Tag,
            istek.GatewayUrl.Trim(),
            istek.TestModu,
            istek.MaxTaksit,
            istek.Aktif);
        var id = await _repo.UpsertBankaAsync(row, ct);
        _logger.LogInformation("BANKA_POS_AYAR upsert: id={Id} banka={Banka}", id, row.BankaKodu);
        return id;
    }

    public async Task<bool> DeleteBankaAsync(int bankaPosAyarId, CancellationToken ct = default)
    {
        // Logs only when a row was actually deleted; false is returned to the caller unchanged.
        var silindi = await _repo.DeleteBankaAsync(bankaPosAyarId, ct);
        if (silindi)
            _logger.LogInformation("BANKA_POS_AYAR delete: id={Id}", bankaPosAyarId);
        return silindi;
    }

    public Task<PosOzetDto> GetOzetAsync(DateTime baslangic, DateTime bitis, CancellationToken ct = default)
    {
        // An equal start and end is rejected too; the range must have positive length.
        if (bitis <= baslangic)
            throw new ArgumentException("Bitis baslangic'ten sonra olmali.");
        return _repo.GetOzetAsync(baslangic, bitis, ct);
    }

    /// <summary>
    /// Marks a BASARILI payment as transferred to Mikro with a manually given receipt series and
    /// number, both trimmed before storage.
    /// </summary>
    public async Task<bool> MikroAktarildiIsaretleAsync(string orderId, string makbuzSeri, string makbuzNo,
        int kullaniciId, string istemciIp, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(orderId))
            throw new ArgumentException("OrderId zorunlu.");
        if (string.IsNullOrWhiteSpace(makbuzSeri) || makbuzSeri.Length > 10)
            throw new ArgumentException("Makbuz serisi zorunlu (max 10 karakter).");
        if (string.IsNullOrWhiteSpace(makbuzNo) || makbuzNo.Length > 20)
            throw new ArgumentException("Makbuz no zorunlu (max 20 karakter).");

        var odeme = await _repo.GetOdemeAsync(orderId, ct)
            ?? throw new ArgumentException("Tahsilat bulunamadı: " + orderId);
        // Only BASARILI payments can be marked; a false result from the repository is returned
        // without logging.
        if (odeme.Durum != "BASARILI")
            throw new ArgumentException($"Sadece BAŞARILI tahsilatlar Mikro'ya aktarılabilir (mevcut: {odeme.Durum}).");

        var isaretlendi = await _repo.MikroAktarildiIsaretleAsync(orderId, makbuzSeri.Trim(), makbuzNo.Trim(), ct);
        if (isaretlendi)
        {
            _logger.LogInformation(
                "Mikro aktarım işaretlendi: order={OrderId} seri={Seri} no={No} kullaniciId={KullaniciId} ip={Ip}",
                orderId, makbuzSeri, makbuzNo, kullaniciId, istemciIp);
        }
        return isaretlendi;
    }

    /// <summary>
    /// Pass-through to the repository, with no validation or logging here.
    /// </summary>
    public Task<KomisyonDahilCozumDto> GetKomisyonDahilCozumAsync(
        string? cariKod, int kullaniciId, int bankaPosAyarId, CancellationToken ct = default)
        => _repo.GetKomisyonDahilTaksitlerAsync(cariKod, kullaniciId, bankaPosAyarId, ct);

    public Task<KomisyonDahilAyarlarDto> GetKomisyonDahilAyarlarAsync(CancellationToken ct = default)
        => _repo.GetKomisyonDahilAyarlarAsync(ct);

    public Task UpsertKomisyonDahilAsync(KomisyonDahilUpsertDto dto, int kullaniciId,
        CancellationToken ct = default)
        => _repo.UpsertKomisyonDahilAsync(dto, kullaniciId, ct);

    public Task<IReadOnlyList<PosKullaniciDto>> ListKullanicilarAsync(CancellationToken ct = default)
        => _repo.ListKullanicilarAsync(ct);
}
