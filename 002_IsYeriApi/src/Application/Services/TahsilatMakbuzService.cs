/*
 * Validates and shapes collection-receipt requests made of cash, cheque and promissory-note lines,
 * hands them to the repository, and turns each repository outcome enum into a result DTO carrying
 * a success flag, a status code and a message. Creating a receipt normalises the request into line
 * parameters and resolves each line's ledger account from options. It then picks a series through
 * the options object, checks every account code against the ledger's chart of accounts, and only
 * after that writes. Edit, add-line, delete-line, cancel and delivery calls leave the lock, scope,
 * closed-period and delivered rules to the repository and only translate its answer. The first
 * page of the list, the cash summary and the cash book each start with a reconciliation whose
 * failure is logged and swallowed. Cash-book entries (expenses, hand-overs, carry-overs) are
 * checked here against a shared amount cap and a two-month date window computed in Turkey time.
 */
using System.Globalization;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Pos;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Tahsilat makbuzu servisi: nakit / çek / senet kalemli makbuz kesme, listeleme, düzeltme, iptal
/// ve plasiyer kasa defteri (masraf, teslim, devir). Çek/senet vadesi bugünden önce olamaz.
/// </summary>
public sealed class TahsilatMakbuzService : ITahsilatMakbuzService
{
    /// <summary>Bağlantı şartı üst sınırı; aşan metin ArgumentException ile reddedilir.</summary>
    internal const int BaglantiSartiAzami = 2000;

    /// <summary>
    /// Repository that performs every read and write made by this service; the service keeps no
    /// mutable state of its own besides these three fields.
    /// </summary>
    private readonly ITahsilatMakbuzRepository _repo;
    private readonly ILogger<TahsilatMakbuzService> _logger;
    /// <summary>
    /// Snapshot of the options taken once in the constructor through IOptions.Value; account
    /// settings and series selection are both read from this object.
    /// </summary>
    private readonly TahsilatMakbuzOptions _o;

    public TahsilatMakbuzService(
        ITahsilatMakbuzRepository repo,
        IOptions<TahsilatMakbuzOptions> opts,
        ILogger<TahsilatMakbuzService> logger)
    {
        _repo = repo;
        _logger = logger;
        _o = opts.Value;
    }

    /// <summary>
    /// Normalises free text for storage. Null, empty or whitespace-only input becomes null;
    /// otherwise the text is trimmed and upper-cased with Turkish casing, so " istanbul " is stored
    /// as "İSTANBUL" and not "ISTANBUL".
    /// </summary>
    private static string? Buyuk(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim().ToUpper(Tr);

    /// <summary>Metnin ilk iki kelimesi (tek kelimeyse kendisi).</summary>
    private static string? IlkIkiKelime(string? ad)
    {
        if (string.IsNullOrWhiteSpace(ad))
            return null;
        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the empty
        // pieces left by repeated spaces. For example, "abc   def ghi" gives three parts and the
        // method returns "abc def".
        var parca = ad.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return parca.Length switch
        {
            0 => null,
            1 => parca[0],
            _ => parca[0] + " " + parca[1],
        };
    }

    /// <summary>Muhasebe kalem açıklaması: çekte "{tarih} {borçlu kısa} ÇEKİ",
    /// senette "… SENEDİ".</summary>
    private static string CekSenetAciklama(DateTime vade, string? borcluHam, string tur)
    {
        // The borrower name is shortened to its first two words. When no name is available, the
        // description is only the date followed by the type word.
        var ilk = IlkIkiKelime(borcluHam);
        // Example: a cheque with borrower "abc def ghi" becomes "<dd.MM.yy> ABC DEF ÇEKİ", while a
        // missing borrower gives "<dd.MM.yy> ÇEKİ". The dots in the format are literal characters.
        var metin = string.IsNullOrWhiteSpace(ilk)
            ? vade.ToString("dd.MM.yy") + " " + tur
            : $"{vade:dd.MM.yy} {ilk} {tur}";
        // Upper-casing with Turkish culture is applied to the whole text, including the borrower
        // part taken as typed, so the stored description is all upper case.
        return metin.ToUpper(Tr);
    }

    /// <summary>Tipe göre muhasebe hesap ayarı. Ayar boşsa ya da kod 25 karakteri aşıyorsa
    /// makbuz kesilmez.</summary>
    private (string Kod, string Ad) HesapAyariGerekli(int tip)
    {
        // The type selects the account setting: 0 cash, 1 cheque, 2 note. yol is the settings key,
        // and it is put into both the log and the exception message so an operator can find the
        // setting to fill.
        var h = _o.HesapFor(tip);
        var yol = TahsilatMakbuzOptions.HesapAnahtari(tip);
        // Reddet logs before the throw, so a missing setting shows up in the logs even when a
        // caller turns the exception into a response.
        if (string.IsNullOrWhiteSpace(h.Kod))
            throw Reddet(new MakbuzAyarEksikException(yol,
                $"{TahsilatMakbuzOptions.HesapEtiketi(tip)} ayarlanmamış ({yol})."));
        var kod = h.Kod.Trim();
        // Length is measured after trimming, so spaces around the code do not count toward the
        // 25-character limit.
        if (kod.Length > 25)
            throw Reddet(new MakbuzAyarEksikException(yol,
                $"{TahsilatMakbuzOptions.HesapEtiketi(tip)} geçersiz ({yol}): en fazla 25 karakter olabilir."));
        // A missing configured name becomes an empty string. PlandakiAd later reads that empty
        // name as the signal to take the name from the chart of accounts.
        return (kod, h.Ad?.Trim() ?? "");
    }

    /// <summary>Yalnız Mikro <c>MUHASEBE_HESAPLARI</c>'nda var olan hesap kodları kabul edilir;
    /// ayarda ad boşsa hesap adı Mikro'dan alınır.</summary>
    private async Task<List<MakbuzKalemParam>> HesaplariPlandaDogrulaAsync(
        IReadOnlyList<MakbuzKalemParam> kalemler, CancellationToken ct)
    {
        // Codes are de-duplicated with the database collation comparer, so lines that share an
        // account type send their code only once in the lookup.
        var kodlar = kalemler.Select(k => k.KasaKod).Distinct(DbCollation.Comparer).ToList();
        // One round trip returns a dictionary of code to account name. A code that is missing from
        // that dictionary is treated as an account that does not exist.
        var plan = await _repo.MuhasebeHesaplariAsync(kodlar, ct);
        var donen = new List<MakbuzKalemParam>(kalemler.Count);
        // Each record is copied with 'with' and only KasaAd is replaced. The first line with an
        // unknown code throws, so OlusturAsync never reaches CreateAsync when any account is
        // unknown.
        foreach (var k in kalemler)
            donen.Add(k with { KasaAd = PlandakiAd(plan, k.Tip, k.KasaKod, k.KasaAd) });
        return donen;
    }

    /// <summary>
    /// Single-account version used by KalemEkleAsync. It returns the account name to store, not the
    /// code.
    /// </summary>
    private async Task<string> HesabiPlandaDogrulaAsync(int tip, string kod, string? ad, CancellationToken ct)
    {
        var plan = await _repo.MuhasebeHesaplariAsync(new[] { kod }, ct);
        return PlandakiAd(plan, tip, kod, ad);
    }

    private string PlandakiAd(IReadOnlyDictionary<string, string> plan, int tip, string kod, string? ad)
    {
        // An absent code is reported through Reddet as a missing setting
        // (MakbuzAyarEksikException) and not as a bad-request ArgumentException.
        if (!plan.TryGetValue(kod, out var planAd))
        {
            var yol = TahsilatMakbuzOptions.HesapAnahtari(tip);
            throw Reddet(new MakbuzAyarEksikException(yol,
                $"Muhasebe hesabı Mikro hesap planında bulunamadı: {kod} ({yol})."));
        }
        // A name set in options wins over the chart's name. The chart's name is used only when the
        // configured name is blank, and a null chart name becomes an empty string.
        return string.IsNullOrWhiteSpace(ad) ? (planAd ?? "") : ad;
    }

    /// <summary>Ayar eksikliğini loglar ve aynı istisnayı döndürür.</summary>
    private MakbuzAyarEksikException Reddet(MakbuzAyarEksikException ex)
    {
        // Returns the exception instead of throwing it, so call sites write 'throw Reddet(...)'
        // and the throw stays visible at the call site.
        AyarEksikligi.Logla(_logger, ex);
        return ex;
    }

    public async Task<TahsilatMakbuzOlusturYanitDto> OlusturAsync(
        TahsilatMakbuzOlusturIstekDto istek, int kullaniciId, string kullaniciAdi,
        CancellationToken ct = default)
    {
        // The customer code is the only header field checked here. Its trimmed form is what goes
        // into MakbuzOlusturParam.
        if (string.IsNullOrWhiteSpace(istek.CariKod))
            throw new ArgumentException("Cari seçilmeli.");

        // Kalemler alanı yoksa düz istek 1 kalemlik makbuz gibi yorumlanır.
        var gelenKalemler = istek.Kalemler is { Count: > 0 }
            ? (IReadOnlyList<TahsilatMakbuzKalemIstekDto>)istek.Kalemler
            : new[]
            {
                new TahsilatMakbuzKalemIstekDto
                {
                    Tip = istek.Tip, Tutar = istek.Tutar, Vade = istek.Vade,
                    CekSenetNo = istek.CekSenetNo, Banka = istek.Banka, Sube = istek.Sube,
                    Borclu = istek.Borclu, Kesideyeri = istek.Kesideyeri,
                    VergiDairesi = istek.VergiDairesi, Sehir = istek.Sehir,
                },
            };
        // cokluKalem records which request form was used and changes the allowed type range below.
        // It is read from istek.Kalemler because gelenKalemler is never empty.
        var cokluKalem = istek.Kalemler is { Count: > 0 };

        var kalemler = new List<MakbuzKalemParam>(gelenKalemler.Count);
        decimal toplam = 0m;
        foreach (var k in gelenKalemler)
        {
            var enAzKalem = cokluKalem ? 1 : 0; // kalemli istekte nakit (0) kalem kabul edilmez
            // In the single-field form the allowed range is 0 to 2; in the list form it is 1 to 2.
            // A cash line inside a list therefore gets this same type error.
            if (k.Tip < enAzKalem || k.Tip > 2)
                throw new ArgumentException("Geçersiz tahsilat tipi (0 nakit / 1 çek / 2 senet).");
            // Every line is checked before anything is written. The first failing line aborts the
            // whole receipt, so nothing is saved partially.
            if (k.Tutar <= 0)
                throw new ArgumentException("Tutar 0'dan büyük olmalı.");
            var cekMi = k.Tip != 0;
            if (cekMi && k.Vade is null)
                throw new ArgumentException("Çek/senet için vade tarihi zorunlu.");
            // The due date is compared as a date against today in Turkey time. A cheque due today
            // passes and one due yesterday fails, whatever the server's own time zone. k.Vade is
            // non-null here because the check just above throws for a cheque or note with no date.
            if (cekMi && DateOnly.FromDateTime(k.Vade!.Value.Date) < BugunTr())
                throw new ArgumentException("Çek/senet vadesi bugünden önce olamaz.");
            // The bank is required only for cheques (type 1); note lines may leave it empty.
            if (k.Tip == 1 && string.IsNullOrWhiteSpace(k.Banka))
                throw new ArgumentException("Çek için banka adı zorunlu.");
            // The account is resolved per line, so a missing setting for a line's type fails the
            // request before a series is chosen.
            var (kasaKod, kasaAd) = HesapAyariGerekli(k.Tip);
            // The fallback to the customer's title is used only to build the description. The
            // stored Borclu field below keeps the line's own value, which may be null.
            var borclu = !string.IsNullOrWhiteSpace(k.Borclu) ? k.Borclu : istek.CariUnvan;
            // Cash lines have no due date, so vade takes today's date. The cash description arm
            // never reads it, and the stored Vade stays null.
            var vade = k.Vade ?? DateTime.Today;
            // A user description replaces the generated text only on cash lines. Example: a cash
            // line with Aciklama " tahsilat " is stored as "TAHSİLAT", while a cheque line ignores
            // Aciklama and gets the date, borrower and type text.
            var aciklama = !cekMi && !string.IsNullOrWhiteSpace(istek.Aciklama)
                ? Buyuk(istek.Aciklama)!
                : k.Tip switch
                {
                    1 => CekSenetAciklama(vade, borclu, "ÇEKİ"),
                    2 => CekSenetAciklama(vade, borclu, "SENEDİ"),
                    _ => "NAKİT TAHSİLAT",
                };
            // The total is summed across all lines before the cap check, so the cap applies to the
            // whole receipt rather than to each line.
            toplam += k.Tutar;
            // Instrument fields are upper-cased and kept only for cheque and note lines. A cash
            // line carries null in every one of them, even if the request sent values.
            kalemler.Add(new MakbuzKalemParam(
                Tip: k.Tip,
                Tutar: k.Tutar,
                Aciklama: aciklama,
                Vade: cekMi ? k.Vade : null,
                CekSenetNo: cekMi ? Buyuk(k.CekSenetNo) : null,
                Banka: cekMi ? Buyuk(k.Banka) : null,
                Sube: cekMi ? Buyuk(k.Sube) : null,
                Borclu: cekMi ? Buyuk(k.Borclu) : null,
                Kesideyeri: cekMi ? Buyuk(k.Kesideyeri) : null,
                VergiDairesi: cekMi ? Buyuk(k.VergiDairesi) : null,
                Sehir: cekMi ? Buyuk(k.Sehir) : null,
                KasaKod: kasaKod,
                KasaAd: kasaAd));
        }
        if (kalemler.Count == 0)
            throw new ArgumentException("En az bir kalem gerekli.");
        // Example: two lines of 60,000,000 each total 120,000,000, which is rejected even though
        // each line on its own is under the cap.
        if (toplam > TutarTavan)
            throw new ArgumentException("Tutar üst sınırı aşıyor.");

        // A receipt counts as cash only when it has exactly one line and that line is cash.
        // Because the list form rejects cash lines, this can only come from the single-field form
        // with type 0.
        var nakitMakbuz = kalemler.Count == 1 && kalemler[0].Tip == 0;

        TahsilatMakbuzOptions.SeriKarari karar;
        try
        {
            // The series decision depends on whether the receipt is cash, on the total, on the
            // customer and on the responsibility centre. The same decision sets whether a journal
            // entry is written: Gizli turns YevmiyeYaz off.
            karar = _o.SeriSec(nakitMakbuz, toplam, istek.CariKod, istek.SrmrkKodu);
        }
        catch (MakbuzAyarEksikException mex)
        {
            // Ayar eksikliği loglanır, istisna üst katmana gider.
            AyarEksikligi.Logla(_logger, mex);
            // A bare throw rethrows the same exception with its stack trace, after it has been
            // logged.
            throw;
        }

        // Muhasebe hesap kodları Mikro'da var olmalı (bkz. HesaplariPlandaDogrulaAsync).
        kalemler = await HesaplariPlandaDogrulaAsync(kalemler, ct);
        // The chart-of-accounts check runs after series selection and before the write. An unknown
        // account therefore ends the call before CreateAsync is reached.
        var param = new MakbuzOlusturParam(
            CariKod: istek.CariKod.Trim(),
            CariUnvan: istek.CariUnvan,
            SrmrkKodu: istek.SrmrkKodu,
            KullaniciId: kullaniciId,
            KullaniciAdi: kullaniciAdi,
            Seri: karar.Seri,
            YevmiyeYaz: !karar.Gizli,
            Kalemler: kalemler);

        // The repository returns the local record id and the sequence number assigned within the
        // chosen series.
        var (id, sira) = await _repo.CreateAsync(param, ct);

        // A zero or negative id or sequence number is treated as a failed write. It surfaces as an
        // exception rather than as a result DTO.
        if (id <= 0 || sira <= 0)
            throw new InvalidOperationException("Makbuz kesilemedi (Mikro yazımı boş döndü).");

        _logger.LogInformation(
            "Tahsilat makbuzu kesildi: id={Id} {Seri}-{Sira} kalem={Adet} cari={Cari} tutar={Tutar} yevmiye={Yevmiye}",
            id, param.Seri, sira, kalemler.Count, param.CariKod, toplam,
            param.YevmiyeYaz ? "yazildi" : "yazilmadi");

        // Tip reports only the first line's type, while Tutar is the total across all lines.
        return new TahsilatMakbuzOlusturYanitDto
        {
            Id = id,
            Seri = param.Seri,
            Sira = sira,
            CariKod = param.CariKod,
            Tip = kalemler[0].Tip,
            Tutar = toplam,
            Mesaj = kalemler.Count > 1 ? $"Makbuz kesildi ({kalemler.Count} kalem)." : "Makbuz kesildi.",
        };
    }

    public async Task<TahsilatMakbuzListeYanitDto> ListeleAsync(
        IReadOnlyList<int> tipler, IReadOnlyList<string> teslimDurumlari, string durum,
        string? cariKod, DateTime? baslangic, DateTime? bitis, int? olusturanId,
        string? saticiKodlari, int sayfa, int sayfaBoyut,
        CancellationToken ct = default)
    {
        // Mutabakat yalnız ilk sayfa isteğinde çalışır.
        if (Math.Max(1, sayfa) == 1)
            await MutabakatGuvenliAsync(ct);
        // A page number below 1 counts as page 1 for the reconciliation decision and in the
        // response, but the raw value is what reaches the repository here.
        var filtre = new TahsilatMakbuzFiltre(tipler, teslimDurumlari, durum, cariKod, baslangic, bitis, olusturanId, saticiKodlari);
        // The repository returns the matching row count together with the requested page of rows.
        var (toplam, liste) = await _repo.ListAsync(filtre, sayfa, sayfaBoyut, ct);
        return new TahsilatMakbuzListeYanitDto
        {
            ToplamSayi = toplam,
            Sayfa = Math.Max(1, sayfa),
            SayfaBoyut = sayfaBoyut,
            Kayitlar = liste,
        };
    }

    /// <summary>Bağlantı şartını ve cari notunu detaya ekler. Okuma hatası detayı düşürmez
    /// (şartsız/notsuz döner); hata yutulmaz, loglanır.</summary>
    private async Task BaglantiBilgisiEkleAsync(TahsilatMakbuzDetayDto d, CancellationToken ct)
    {
        try
        {
            // The condition is looked up by the creator's id and the creation time, not by the
            // receipt id.
            var sart = await _repo.BaglantiSartiOkuAsync(d.OlusturanId, d.OlusturmaT, ct);
            if (sart is not null)
            {
                d.BaglantiSarti = sart.Metin;
                // The last editor's name and edit time take precedence over the original writer's
                // when they are present.
                d.BaglantiSartiYazanAdi = sart.GuncelleyenAdi ?? sart.YazanAdi;
                d.BaglantiSartiT = sart.GuncellemeT ?? sart.YazmaT;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception filter excludes OperationCanceledException, so a cancelled request
            // still propagates instead of returning a partial detail.
            _logger.LogWarning(ex, "Bağlantı şartı okunamadı (makbuz={Id}); detay şartsız dönüyor.", d.Id);
        }

        // Sorumluluk merkezi kodu olan makbuza cari notu eklenmez.
        if (!string.IsNullOrWhiteSpace(d.SrmrkKodu))
            return;
        // The note is read only for receipts without a responsibility-centre code. A read failure
        // leaves CariNot unset and is only logged.
        try { d.CariNot = await _repo.CariNotAsync(d.CariKod, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Cari notu okunamadı (cari={Cari}); detay notsuz dönüyor.", d.CariKod);
        }
    }

    public async Task<TahsilatMakbuzDetayDto?> DetayAsync(long id, CancellationToken ct = default)
    {
        // Returns null when no receipt is found; otherwise the extra link information is added to
        // the same DTO instance before it is returned.
        var detay = await _repo.GetAsync(id, ct);
        if (detay is not null)
            await BaglantiBilgisiEkleAsync(detay, ct);
        return detay;
    }

    public async Task<TahsilatMakbuzIslemSonucDto> BaglantiSartiKaydetAsync(
        TahsilatMakbuzDetayDto detay, string? metin, int kullaniciId, string kullaniciAdi,
        CancellationToken ct = default)
    {
        // Yalnız kesilmiş (iptal edilmemiş) makbuza bağlantı şartı yazılır.
        if (detay.Durum != "KESILDI")
            return new TahsilatMakbuzIslemSonucDto
            {
                Basarili = false,
                Durum = "MAKBUZ_YOK",
                Mesaj = "İptal edilmiş ya da Mikro'dan silinmiş makbuza bağlantı şartı yazılamaz.",
            };
        // Line endings are normalised to \n before trimming and measuring, so "a\r\nb" counts as 3
        // characters. Blank input is sent to the repository as null.
        var temiz = string.IsNullOrWhiteSpace(metin) ? null : metin.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        // The limit is applied after normalisation, so Windows-style line breaks do not count
        // twice against the 2000-character allowance.
        if (temiz is not null && temiz.Length > BaglantiSartiAzami)
            throw new ArgumentException($"Bağlantı şartı en fazla {BaglantiSartiAzami} karakter olabilir.");

        // The condition is stored against the creator id and creation time taken from the detail
        // snapshot the caller passed in, together with the customer code, series and sequence
        // number.
        var sonuc = await _repo.BaglantiSartiYazAsync(new MakbuzBaglantiSartiParam(
            detay.OlusturanId, detay.OlusturmaT, detay.CariKod, detay.Seri, detay.Sira,
            temiz, kullaniciId, kullaniciAdi), ct);

        // A missing table is logged as an error because it is a server setup problem; the other
        // outcomes are logged at information level.
        if (sonuc == BaglantiSartiYazSonuc.TabloYok)
            _logger.LogError("Bağlantı şartı yazılamadı: APP_TAHSILAT_BAGLANTI_SARTI yok (sql/tahsilat_baglanti_sarti.sql koşmamış).");
        else
            _logger.LogInformation("Bağlantı şartı {Islem}: makbuz={Seri}-{Sira} cari={Cari} (yazan={Kul})",
                sonuc == BaglantiSartiYazSonuc.Silindi ? "silindi" : "kaydedildi",
                detay.Seri, detay.Sira, detay.CariKod, kullaniciAdi);

        return sonuc switch
        {
            BaglantiSartiYazSonuc.Kaydedildi => new TahsilatMakbuzIslemSonucDto
            {
                Basarili = true, Durum = "KAYDEDILDI", Mesaj = "Bağlantı şartı kaydedildi."
            },
            BaglantiSartiYazSonuc.Silindi => new TahsilatMakbuzIslemSonucDto
            {
                Basarili = true, Durum = "SILINDI", Mesaj = "Bağlantı şartı silindi."
            },
            // Sunucu tarafı kurulum sorunu (tablo yok).
            _ => new TahsilatMakbuzIslemSonucDto
            {
                Basarili = false,
                Durum = "TABLO_YOK",
                Mesaj = "Bağlantı şartı henüz kaydedilemiyor: sunucu tarafı kurulumu tamamlanmamış. Yöneticinize bildirin."
            },
        };
    }

    /// <summary>Mutabakat hatası çağıran ekranı düşürmez: hata loglanır ve yok sayılır.</summary>
    private async Task MutabakatGuvenliAsync(CancellationToken ct)
    {
        try
        {
            // n is the number of rows the repository aligned; nothing is logged when it is zero or
            // less.
            var n = await _repo.MikroMutabakatAsync(ct);
            if (n > 0)
                _logger.LogWarning("Tahsilat mutabakatı: {Adet} makbuz satırı Mikro ile hizalandı (değer/evrak senkronu, MIKRODA_YOK, içeri alma).", n);
        }
        catch (Exception ex)
        {
            // This catch has no filter, so a cancellation thrown during reconciliation is logged
            // here and the caller goes on to its next step.
            _logger.LogError(ex, "Tahsilat Mikro mutabakatı başarısız (yok sayıldı).");
        }
    }

    public async Task<TahsilatMakbuzIslemSonucDto> TeslimAsync(
        long id, bool teslim, int kullaniciId, string kullaniciAdi, CancellationToken ct = default)
    {
        // teslim true marks the receipt as delivered and false removes the mark; whether the
        // receipt qualifies is decided by the repository.
        var sonuc = await _repo.TeslimIsaretleAsync(id, kullaniciId, kullaniciAdi, teslim, ct);
        if (sonuc == MakbuzTeslimSonuc.NakitMakbuz)
            return new TahsilatMakbuzIslemSonucDto
            {
                Basarili = false,
                Durum = "NAKIT",
                Mesaj = "Nakit makbuzda teslim takibi yoktur. Ofise verilen nakdi \"Kasam → Teslim\" ile yazın.",
            };
        // Any other result that is not Isaretlendi, including values not named here, is reported
        // as not found or cancelled, with an empty status.
        if (sonuc != MakbuzTeslimSonuc.Isaretlendi)
            return new TahsilatMakbuzIslemSonucDto { Basarili = false, Durum = "", Mesaj = "Makbuz bulunamadı ya da iptal edilmiş." };
        var durum = teslim ? "TESLIM_EDILDI" : "BEKLIYOR";
        return new TahsilatMakbuzIslemSonucDto
        {
            Basarili = true,
            Durum = durum,
            Mesaj = teslim ? "Teslim alındı olarak işaretlendi." : "Teslim işareti geri alındı.",
        };
    }

    public async Task<TahsilatMakbuzIslemSonucDto> IptalAsync(
        long id, int kullaniciId, bool tamErisim, string temsilciKodlari, CancellationToken ct = default)
    {
        // tamErisim and temsilciKodlari are passed through so the repository can apply the
        // caller's scope. This method makes no permission check itself.
        var sonuc = await _repo.IptalEtAsync(id, kullaniciId, tamErisim, temsilciKodlari, ct);
        // These two outcomes are logged as errors because the ledger side could not be resolved to
        // one record; the user-facing messages below ask for a check in the ledger.
        if (sonuc == MakbuzIptalSonuc.AnahtarYok)
            _logger.LogError("Tahsilat makbuzu iptal edilemedi: cha_guid eksik (id={Id}) — Mikro tarafı güvenle çözülemedi.", id);
        if (sonuc == MakbuzIptalSonuc.PortfoyBelirsiz)
            _logger.LogError("Tahsilat makbuzu iptal edilemedi: çek/senet portföy satırı (ODEME_EMIRLERI) tekil çözülemedi (id={Id}) — aynı sck_refno'yu paylaşan fazladan satır var; yabancı portföy satırı silinmesin diye dokunulmadı.", id);
        return sonuc switch
        {
            MakbuzIptalSonuc.Silindi => new TahsilatMakbuzIslemSonucDto
            {
                Basarili = true, Durum = "IPTAL", Mesaj = "Makbuz iptal edildi."
            },
            MakbuzIptalSonuc.ListedenKaldirildi => new TahsilatMakbuzIslemSonucDto
            {
                Basarili = true, Durum = "IPTAL", Mesaj = "Makbuz listeden kaldırıldı (Mikro'da zaten yoktu)."
            },
            MakbuzIptalSonuc.Kilitli => new TahsilatMakbuzIslemSonucDto
            {
                Basarili = false, Durum = "KILITLI", Mesaj = "Makbuz muhasebeleşmiş/kilitli; iptal edilemez (Mikro'dan kontrol edin)."
            },
            MakbuzIptalSonuc.AnahtarYok => new TahsilatMakbuzIslemSonucDto
            {
                Basarili = false, Durum = "ANAHTAR_YOK", Mesaj = "Makbuzun Mikro anahtarı eksik; güvenlik için iptal edilmedi (Mikro'dan kontrol edin)."
            },
            MakbuzIptalSonuc.TeslimEdilmis => new TahsilatMakbuzIslemSonucDto
            {
                Basarili = false, Durum = "TESLIM", Mesaj = "Teslim edilmiş makbuz silinemez; önce teslim işaretini geri alın."
            },
            MakbuzIptalSonuc.ErisimYok => new TahsilatMakbuzIslemSonucDto
            {
                Basarili = false, Durum = "ERISIM", Mesaj = "Bu makbuzu silme yetkiniz yok (kapsamınız dışında)."
            },
            MakbuzIptalSonuc.Kapatilmis => new TahsilatMakbuzIslemSonucDto
            {
                Basarili = false, Durum = "KAPATILMIS", Mesaj = "Kasa sıfırlaması yapılmış makbuz silinemez (kapanmış döneme ait)."
            },
            MakbuzIptalSonuc.PortfoyBelirsiz => new TahsilatMakbuzIslemSonucDto
            {
                Basarili = false, Durum = "PORTFOY_BELIRSIZ", Mesaj = "Çek/senet portföy kaydı tekil olarak eşleşmedi; güvenlik için iptal edilmedi (Mikro'dan kontrol edin)."
            },
            _ => new TahsilatMakbuzIslemSonucDto { Basarili = false, Durum = "YOK", Mesaj = "İptal edilecek makbuz bulunamadı." },
        };
    }

    /// <summary>Kalem düzeltme: iş kuralları (vade/tutar/tip/çek-banka) burada, Mikro yazımı repo'da.</summary>
    public async Task<TahsilatMakbuzIslemSonucDto> KalemDuzeltAsync(
        long kalemId, MakbuzKalemDuzeltIstekDto istek, int kullaniciId, string kullaniciAdi,
        bool tamErisim, string temsilciKodlari, CancellationToken ct = default)
    {
        // A default DateTime is treated as a missing due date.
        if (istek.Vade == default)
            throw new ArgumentException("Vade tarihi zorunlu.");
        if (istek.Tutar <= 0)
            throw new ArgumentException("Tutar 0'dan büyük olmalı.");
        // The amount must be positive and may not exceed the same cap used on creation.
        if (istek.Tutar > TutarTavan)
            throw new ArgumentException("Tutar üst sınırı aşıyor.");

        // Kalem o anki halinden okunur: tip (yalnız çek/senet düzeltilir) ve banka kuralı.
        var detay = await _repo.GetAsync(kalemId, ct);
        // The line is found by its id among the loaded receipt's lines. If either the receipt or
        // the line is missing, the method returns YOK without calling the repository's update.
        var mevcut = detay?.Kalemler.FirstOrDefault(k => k.Id == kalemId);
        if (detay is null || mevcut is null)
            return new TahsilatMakbuzIslemSonucDto { Basarili = false, Durum = "YOK", Mesaj = "Düzeltilecek kalem bulunamadı." };
        // The type comes from the stored line and not from the request, so a correction cannot
        // turn a cheque into a note.
        if (mevcut.Tip != 1 && mevcut.Tip != 2)
            throw new ArgumentException("Yalnız çek/senet kalemi düzeltilebilir (nakit makbuzda vade/enstrüman alanı yoktur).");
        if (mevcut.Tip == 1 && string.IsNullOrWhiteSpace(istek.Banka))
            throw new ArgumentException("Çek için banka adı zorunlu.");
        var borclu = !string.IsNullOrWhiteSpace(istek.Borclu) ? istek.Borclu : detay.CariUnvan;
        // The description is rebuilt from the new due date and borrower, with the customer title
        // as the fallback borrower, using the same format as on creation.
        var aciklama = CekSenetAciklama(istek.Vade, borclu, mevcut.Tip == 1 ? "ÇEKİ" : "SENEDİ");
        // Hesap adı ayardan; ayarda ad yoksa Mikro hesap planından okunur.
        var hesap = _o.HesapFor(mevcut.Tip);
        // Here a missing account code or a code absent from the chart does not throw; the account
        // name simply stays empty.
        var hesapAd = hesap.Ad?.Trim() ?? "";
        if (hesapAd.Length == 0 && !string.IsNullOrWhiteSpace(hesap.Kod))
        {
            var kod = hesap.Kod.Trim();
            var plan = await _repo.MuhasebeHesaplariAsync(new[] { kod }, ct);
            if (plan.TryGetValue(kod, out var planAd))
                hesapAd = planAd ?? "";
        }

        // The due date is reduced to its date part. The tax office and city fields are not among
        // the correction parameters.
        var param = new MakbuzKalemDuzeltParam(
            Vade: istek.Vade.Date,
            Tutar: istek.Tutar,
            Aciklama: aciklama,
            CekSenetNo: Buyuk(istek.CekSenetNo),
            Banka: Buyuk(istek.Banka),
            Sube: Buyuk(istek.Sube),
            Borclu: Buyuk(istek.Borclu),
            Kesideyeri: Buyuk(istek.Kesideyeri),
            KasaAd: hesapAd);
        var sonuc = await _repo.KalemDuzeltAsync(kalemId, param, kullaniciId, kullaniciAdi, tamErisim, temsilciKodlari, ct);
        // The log takes the old due date and amount from the snapshot read before the update, and
        // the new ones from the request.
        if (sonuc == MakbuzDuzeltSonuc.Guncellendi)
        {
            _logger.LogInformation("Tahsilat kalemi düzeltildi: id={Id} trefno={Ref} vade {EskiVade}→{YeniVade} tutar {EskiTutar}→{YeniTutar} (düzelten={Kul})",
                kalemId, mevcut.ChaTrefno, mevcut.Vade, istek.Vade, mevcut.Tutar, istek.Tutar, kullaniciAdi);
        }
        return sonuc switch
        {
            MakbuzDuzeltSonuc.Guncellendi => new TahsilatMakbuzIslemSonucDto
            {
                Basarili = true, Durum = "GUNCELLENDI",
                Mesaj = mevcut.Tip == 1 ? "Çek düzeltildi." : "Senet düzeltildi."
            },
            MakbuzDuzeltSonuc.Kilitli => new TahsilatMakbuzIslemSonucDto
            {
                Basarili = false, Durum = "KILITLI", Mesaj = "Kalem muhasebeleşmiş/kilitli ya da çek portföyden çıkmış (ciro/tahsil edilmiş); düzeltilemez."
            },
            MakbuzDuzeltSonuc.MikrodaYok => new TahsilatMakbuzIslemSonucDto
            {
                Basarili = false, Durum = "MIKRODA_YOK", Mesaj = "Mikro kaydı bulunamadı (elle silinmiş); düzeltilemez."
            },
            MakbuzDuzeltSonuc.YevmiyeDengesiz => new TahsilatMakbuzIslemSonucDto
            {
                Basarili = false, Durum = "YEVMIYE", Mesaj = "Yevmiye fişi beklenmedik yapıda; muhasebe dengesi bozulmasın diye düzeltme geri alındı (Mikro'dan kontrol edin)."
            },
            MakbuzDuzeltSonuc.NakitKalem => new TahsilatMakbuzIslemSonucDto
            {
                Basarili = false, Durum = "NAKIT", Mesaj = "Nakit makbuz düzeltilemez."
            },
            MakbuzDuzeltSonuc.ErisimYok => KapsamDisi("düzeltme"),
            MakbuzDuzeltSonuc.Kapatilmis => KasaKapali("düzeltilemez"),
            MakbuzDuzeltSonuc.TeslimEdilmis => TeslimKilidi("düzeltilemez"),
            _ => new TahsilatMakbuzIslemSonucDto { Basarili = false, Durum = "YOK", Mesaj = "Düzeltilecek kalem bulunamadı (iptal edilmiş olabilir)." },
        };
    }

    public async Task<TahsilatMakbuzIslemSonucDto> KalemEkleAsync(
        long makbuzId, TahsilatMakbuzKalemIstekDto istek, int kullaniciId, string kullaniciAdi,
        bool tamErisim, string temsilciKodlari, CancellationToken ct = default)
    {
        // Only cheque (1) or note (2) lines may be added to an existing receipt.
        if (istek.Tip is not (1 or 2))
            throw new ArgumentException("Yalnız çek/senet kalemi eklenebilir (1 çek / 2 senet).");
        if (istek.Tutar <= 0)
            throw new ArgumentException("Tutar 0'dan büyük olmalı.");
        if (istek.Tutar > TutarTavan)
            throw new ArgumentException("Tutar üst sınırı aşıyor.");
        // Both null and default(DateTime) count as a missing due date.
        if (istek.Vade is null || istek.Vade == default)
            throw new ArgumentException("Çek/senet için vade tarihi zorunlu.");
        if (istek.Tip == 1 && string.IsNullOrWhiteSpace(istek.Banka))
            throw new ArgumentException("Çek için banka adı zorunlu.");
        // The account setting is resolved before the receipt is loaded, so a missing setting fails
        // without any database read.
        var (kasaKod, kasaAd) = HesapAyariGerekli(istek.Tip);

        // Makbuzun bağlamı (seri/sıra/cari) okunur.
        var detay = await _repo.GetAsync(makbuzId, ct);
        // YOK here means the receipt row was not found. Every other refusal comes back from the
        // repository's add result.
        if (detay is null)
            return new TahsilatMakbuzIslemSonucDto { Basarili = false, Durum = "YOK", Mesaj = "Makbuz bulunamadı." };
        var vade = istek.Vade.Value;
        // As on creation, the customer title is used for the description when the line has no
        // borrower of its own.
        var borclu = !string.IsNullOrWhiteSpace(istek.Borclu) ? istek.Borclu : detay.CariUnvan;
        var aciklama = CekSenetAciklama(vade, borclu, istek.Tip == 1 ? "ÇEKİ" : "SENEDİ");
        // Muhasebe hesabı Mikro'da var olmalı (bkz. HesaplariPlandaDogrulaAsync).
        var hesapKod = await HesabiPlandaDogrulaAsync(istek.Tip, kasaKod, kasaAd, ct);
        // KasaAd receives the name returned by the chart check (hesapKod), so an unknown account
        // code throws before the repository is asked to add the line.
        var param = new MakbuzKalemParam(
            Tip: istek.Tip,
            Tutar: istek.Tutar,
            Aciklama: aciklama,
            Vade: vade.Date,
            CekSenetNo: Buyuk(istek.CekSenetNo),
            Banka: Buyuk(istek.Banka),
            Sube: Buyuk(istek.Sube),
            Borclu: Buyuk(istek.Borclu),
            Kesideyeri: Buyuk(istek.Kesideyeri),
            VergiDairesi: Buyuk(istek.VergiDairesi),
            Sehir: Buyuk(istek.Sehir),
            KasaKod: kasaKod,
            KasaAd: hesapKod);

        // Scope, cash-receipt, lock, closed-period and delivery rules are applied by the
        // repository and reported through the result enum.
        var sonuc = await _repo.KalemEkleAsync(makbuzId, param, kullaniciId, kullaniciAdi, tamErisim, temsilciKodlari, ct);
        if (sonuc == MakbuzKalemEkleSonuc.Eklendi)
        {
            _logger.LogInformation("Tahsilat makbuzuna kalem eklendi: makbuz={Id} {Seri}-{Sira} tip={Tip} tutar={Tutar} vade={Vade} (ekleyen={Kul})",
                makbuzId, detay.Seri, detay.Sira, istek.Tip, istek.Tutar, vade, kullaniciAdi);
        }
        return sonuc switch
        {
            MakbuzKalemEkleSonuc.Eklendi => new TahsilatMakbuzIslemSonucDto { Basarili = true, Durum = "EKLENDI", Mesaj = istek.Tip == 1 ? "Çek makbuza eklendi." : "Senet makbuza eklendi." },
            MakbuzKalemEkleSonuc.NakitMakbuz => new TahsilatMakbuzIslemSonucDto { Basarili = false, Durum = "NAKIT", Mesaj = "Nakit makbuza çek/senet eklenemez; ayrı makbuz kesin." },
            MakbuzKalemEkleSonuc.MikrodaYok => new TahsilatMakbuzIslemSonucDto { Basarili = false, Durum = "MIKRODA_YOK", Mesaj = "Makbuzun Mikro kaydı bulunamadı (elle silinmiş); kalem eklenemez." },
            MakbuzKalemEkleSonuc.Kilitli => new TahsilatMakbuzIslemSonucDto { Basarili = false, Durum = "KILITLI", Mesaj = "Makbuz muhasebeleşmiş/kilitli; kalem eklenemez (Mikro'dan kontrol edin)." },
            MakbuzKalemEkleSonuc.YevmiyeDengesiz => new TahsilatMakbuzIslemSonucDto { Basarili = false, Durum = "YEVMIYE", Mesaj = "Yevmiye fişi beklenmedik yapıda; muhasebe dengesi bozulmasın diye ekleme geri alındı (Mikro'dan kontrol edin)." },
            MakbuzKalemEkleSonuc.ErisimYok => KapsamDisi("değişiklik yapma"),
            MakbuzKalemEkleSonuc.Kapatilmis => KasaKapali("değiştirilemez"),
            MakbuzKalemEkleSonuc.TeslimEdilmis => TeslimKilidi("değiştirilemez"),
            _ => new TahsilatMakbuzIslemSonucDto { Basarili = false, Durum = "YOK", Mesaj = "Makbuz bulunamadı (iptal edilmiş olabilir)." },
        };
    }

    public async Task<TahsilatMakbuzIslemSonucDto> KalemSilAsync(
        long kalemId, int kullaniciId, string kullaniciAdi, bool tamErisim,
        string temsilciKodlari, CancellationToken ct = default)
    {
        // Silme kuralları repo'da değerlendirilir.
        var sonuc = await _repo.KalemSilAsync(kalemId, kullaniciId, kullaniciAdi, tamErisim, temsilciKodlari, ct);
        // Only a successful delete is logged at information level; ordinary refusals are only
        // returned to the caller.
        if (sonuc == MakbuzKalemSilSonuc.Silindi)
        {
            _logger.LogInformation("Tahsilat makbuzundan kalem silindi: kalem={Id} (silen={Kul})", kalemId, kullaniciAdi);
        }
        // These two outcomes are logged as errors because the repository left the ledger untouched
        // when it could not resolve the record to one row.
        if (sonuc is MakbuzKalemSilSonuc.AnahtarYok or MakbuzKalemSilSonuc.PortfoyBelirsiz)
        {
            _logger.LogError("Tahsilat kalemi silinemedi ({Sonuc}): kalem={Id} — Mikro tarafı güvenle çözülemedi, hiç dokunulmadı.", sonuc, kalemId);
        }
        return sonuc switch
        {
            MakbuzKalemSilSonuc.Silindi => new TahsilatMakbuzIslemSonucDto
            {
                Basarili = true, Durum = "SILINDI", Mesaj = "Kalem makbuzdan silindi."
            },
            MakbuzKalemSilSonuc.SonKalem => new TahsilatMakbuzIslemSonucDto { Basarili = false, Durum = "SON_KALEM", Mesaj = "Makbuzun tek kalemi silinemez; makbuzun tamamını iptal edin." },
            MakbuzKalemSilSonuc.NakitKalem => new TahsilatMakbuzIslemSonucDto { Basarili = false, Durum = "NAKIT", Mesaj = "Nakit makbuzun kalemi silinemez; makbuzu iptal edin." },
            MakbuzKalemSilSonuc.MikrodaYok => new TahsilatMakbuzIslemSonucDto { Basarili = false, Durum = "MIKRODA_YOK", Mesaj = "Kalemin Mikro kaydı bulunamadı (elle silinmiş)." },
            MakbuzKalemSilSonuc.Kilitli => new TahsilatMakbuzIslemSonucDto { Basarili = false, Durum = "KILITLI", Mesaj = "Kalem muhasebeleşmiş/kilitli ya da çek/senet portföyden çıkmış (ciro/tahsil edilmiş); silinemez." },
            MakbuzKalemSilSonuc.YevmiyeDengesiz => new TahsilatMakbuzIslemSonucDto { Basarili = false, Durum = "YEVMIYE", Mesaj = "Yevmiye fişi beklenmedik yapıda; muhasebe dengesi bozulmasın diye silme geri alındı (Mikro'dan kontrol edin)." },
            MakbuzKalemSilSonuc.AnahtarYok => new TahsilatMakbuzIslemSonucDto { Basarili = false, Durum = "ANAHTAR_YOK", Mesaj = "Kalemin Mikro anahtarı eksik; güvenlik için silinmedi (Mikro'dan kontrol edin)." },
            MakbuzKalemSilSonuc.PortfoyBelirsiz => new TahsilatMakbuzIslemSonucDto { Basarili = false, Durum = "PORTFOY_BELIRSIZ", Mesaj = "Çek/senet portföy kaydı tekil olarak eşleşmedi; güvenlik için silinmedi (Mikro'dan kontrol edin)." },
            MakbuzKalemSilSonuc.ErisimYok => KapsamDisi("silme"),
            MakbuzKalemSilSonuc.Kapatilmis => KasaKapali("değiştirilemez"),
            MakbuzKalemSilSonuc.TeslimEdilmis => TeslimKilidi("değiştirilemez"),
            _ => new TahsilatMakbuzIslemSonucDto { Basarili = false, Durum = "YOK", Mesaj = "Silinecek kalem bulunamadı (iptal edilmiş olabilir)." },
        };
    }

    /// <summary>Kullanıcının kapsamı dışındaki makbuz için yanıt.</summary>
    private static TahsilatMakbuzIslemSonucDto KapsamDisi(string islem) => new()
    {
        Basarili = false, Durum = "ERISIM", Mesaj = $"Bu makbuzda {islem} yetkiniz yok (kapsamınız dışında)."
    };

    /// <summary>Teslim edilmiş makbuz değiştirilemez yanıtı.</summary>
    private static TahsilatMakbuzIslemSonucDto TeslimKilidi(string fiil) => new()
    {
        Basarili = false,
        Durum = "TESLIM",
        Mesaj = $"Teslim edilmiş makbuz {fiil}; önce teslim işareti geri alınmalı (yöneticinize başvurun).",
    };

    /// <summary>Kasa sıfırlaması sonrası kapanan makbuzun değiştirilemezlik yanıtı.</summary>
    private static TahsilatMakbuzIslemSonucDto KasaKapali(string fiil) => new()
    {
        Basarili = false,
        Durum = "KAPATILMIS",
        Mesaj = $"Kasa sıfırlaması yapılmış makbuz {fiil} (kapanmış döneme ait).",
    };

    public async Task<KasaOzetDto> KasaOzetAsync(int kullaniciId, bool tumPlasiyerler, IReadOnlyList<int>? ekipKullaniciIdler, CancellationToken ct = default)
    {
        // Reconciliation runs before the reads, so the summary reflects the rows it aligned.
        await MutabakatGuvenliAsync(ct);
        var benim = await _repo.KasaDurumAsync(kullaniciId, ct);
        IReadOnlyList<KasaDurumDto>? plasiyerler = null;
        // tumPlasiyerler takes precedence over the team list and passes null to the repository. A
        // null or empty team list leaves Plasiyerler null.
        if (tumPlasiyerler)
            plasiyerler = await _repo.KasaPlasiyerlerAsync(null, ct);
        else if (ekipKullaniciIdler is { Count: > 0 })
            plasiyerler = await _repo.KasaPlasiyerlerAsync(ekipKullaniciIdler, ct);
        return new KasaOzetDto { Benim = benim, Plasiyerler = plasiyerler };
    }

    // ── Masraf defteri: plasiyerin kendi masraf kayıtları.
    public Task<MasrafListeDto> MasrafListeAsync(int kullaniciId, CancellationToken ct = default)
        => _repo.MasrafListeAsync(kullaniciId, ct);

    public async Task<long> MasrafEkleAsync(int kullaniciId, string kullaniciAdi, decimal tutar, string? aciklama, string? kategori, DateOnly? masrafTarihi, CancellationToken ct = default)
    {
        // The amount must be positive and may not exceed the shared cap.
        if (tutar <= 0)
            throw new ArgumentException("Masraf tutarı 0'dan büyük olmalı.");
        if (tutar > TutarTavan)
            throw new ArgumentException("Masraf tutarı üst sınırı aşıyor.");
        // The category is optional. When given, it is trimmed, upper-cased with invariant casing
        // and must match an entry of MasrafKategorileri exactly, so " benzin " is accepted as
        // "BENZIN".
        var normalKategori = string.IsNullOrWhiteSpace(kategori) ? null : kategori.Trim().ToUpperInvariant();
        if (normalKategori is not null && Array.IndexOf(MasrafKategorileri, normalKategori) < 0)
            throw new ArgumentException("Geçersiz masraf kategorisi.");
        // Today is taken in Turkey time, so an entry made just after local midnight already counts
        // as the new day even if the server clock is on UTC.
        var bugun = BugunTr();
        var gun = masrafTarihi ?? bugun;
        if (gun > bugun)
            throw new ArgumentException("Masraf tarihi gelecekte olamaz.");
        // The window spans from two calendar months back up to today. AddMonths clamps to the
        // month's length, so starting from the 31st the earliest allowed day can be the last day
        // of a shorter month.
        if (gun < bugun.AddMonths(-2))
            throw new ArgumentException("Masraf tarihi en fazla 2 ay öncesine ait olabilir.");
        return await _repo.MasrafEkleAsync(kullaniciId, kullaniciAdi, tutar, aciklama, normalKategori, gun, ct);
    }

    public Task<bool> MasrafSilAsync(long id, int? kullaniciIdKisit, CancellationToken ct = default)
        => _repo.MasrafSilAsync(id, kullaniciIdKisit, ct);

    // ── Teslim defteri: plasiyerin ofise verdiği ya da yolladığı para (NAKIT/EFT).

    public async Task<long> TeslimEkleAsync(int kullaniciId, string kullaniciAdi, decimal tutar, string? yontem, string? aciklama, DateOnly? teslimTarihi, CancellationToken ct = default)
    {
        if (tutar <= 0)
            throw new ArgumentException("Teslim tutarı 0'dan büyük olmalı.");
        if (tutar > TutarTavan)
            throw new ArgumentException("Teslim tutarı üst sınırı aşıyor.");
        // A blank method defaults to NAKIT. Any other text is trimmed, upper-cased with invariant
        // casing and must be exactly NAKIT or EFT.
        var normalYontem = string.IsNullOrWhiteSpace(yontem) ? "NAKIT" : yontem.Trim().ToUpperInvariant();
        if (Array.IndexOf(TeslimYontemleri, normalYontem) < 0)
            throw new ArgumentException("Geçersiz teslim yöntemi (NAKIT/EFT).");
        var bugun = BugunTr();
        var gun = teslimTarihi ?? bugun;
        // The same Turkey-time, two-month window as for expenses applies to hand-overs.
        if (gun > bugun)
            throw new ArgumentException("Teslim tarihi gelecekte olamaz.");
        if (gun < bugun.AddMonths(-2))
            throw new ArgumentException("Teslim tarihi en fazla 2 ay öncesine ait olabilir.");
        return await _repo.TeslimEkleAsync(kullaniciId, kullaniciAdi, tutar, normalYontem, aciklama, gun, ct);
    }

    public Task<bool> TeslimSilAsync(long id, int? kullaniciIdKisit, CancellationToken ct = default)
        => _repo.TeslimSilAsync(id, kullaniciIdKisit, ct);

    // ── Devir/düzeltme: geriye dönük kasa düzeltmesi; tutar artı ya da eksi olabilir.

    public async Task<long> DevirEkleAsync(int kullaniciId, string kullaniciAdi, decimal tutar, string? aciklama, DateOnly? devirTarihi, int ekleyenId, string ekleyenAdi, CancellationToken ct = default)
    {
        // The user whose cash is adjusted is passed explicitly and can differ from the adding
        // user, who is recorded separately as ekleyenId and ekleyenAdi.
        if (kullaniciId <= 0)
            throw new ArgumentException("Kasası düzeltilecek kullanıcı seçilmeli.");
        // The sign carries meaning, so only zero is rejected and the cap is checked on the
        // absolute value. Example: -150,000,000 fails just like +150,000,000.
        if (tutar == 0)
            throw new ArgumentException("Devir tutarı 0 olamaz.");
        if (Math.Abs(tutar) > TutarTavan)
            throw new ArgumentException("Devir tutarı üst sınırı aşıyor.");
        var bugun = BugunTr();
        var gun = devirTarihi ?? bugun;
        if (gun > bugun)
            throw new ArgumentException("Devir tarihi gelecekte olamaz.");
        if (gun < bugun.AddMonths(-2))
            throw new ArgumentException("Devir tarihi en fazla 2 ay öncesine ait olabilir.");
        return await _repo.DevirEkleAsync(kullaniciId, kullaniciAdi, tutar, aciklama, gun, ekleyenId, ekleyenAdi, ct);
    }

    public Task<bool> DevirSilAsync(long id, CancellationToken ct = default)
        => _repo.DevirSilAsync(id, ct);

    public async Task<KasaDefteriDto> KasaDefteriAsync(int kullaniciId, string kullaniciAdi, CancellationToken ct = default)
    {
        // Reconciliation runs first; the summary, the movements and the closings are then read one
        // after another for the same user.
        await MutabakatGuvenliAsync(ct);
        var ozet = await _repo.KasaDurumAsync(kullaniciId, ct);
        var hareketler = await _repo.KasaDefteriHareketlerAsync(kullaniciId, ct);
        var kapatmalar = await _repo.KapatmaListeAsync(kullaniciId, ct);
        return new KasaDefteriDto
        {
            KullaniciId = kullaniciId,
            KullaniciAdi = kullaniciAdi ?? ozet.OlusturanAdi,
            Ozet = ozet,
            Hareketler = hareketler,
            Kapatmalar = kapatmalar,
        };
    }

    public Task<KapatmaDetayDto?> KapatmaDetayAsync(long kapatmaId, CancellationToken ct = default)
        => _repo.KapatmaDetayAsync(kapatmaId, ct);

    /// <summary>
    /// Closing is handed entirely to the repository, and a null result is returned to the caller
    /// unchanged.
    /// </summary>
    public Task<KapatmaOzetDto?> KasaSifirlaAsync(int kullaniciId, string kullaniciAdi, int kapatanId, string kapatanAdi, CancellationToken ct = default)
        => _repo.KasaSifirlaAsync(kullaniciId, kullaniciAdi, kapatanId, kapatanAdi, ct);

    /// <summary>Türkiye saatine göre bugünün tarihi.</summary>
    private static DateOnly BugunTr()
    {
        // The zone is looked up by this id on every call, and FindSystemTimeZoneById throws if the
        // host cannot resolve the id.
        var tz = TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
        // Converting from UtcNow keeps the result independent of the server's local time zone.
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz));
    }

    /// <summary>
    /// Shared upper bound for receipt totals, corrected or added line amounts, expenses, hand-overs
    /// and the absolute value of carry-overs.
    /// </summary>
    private const decimal TutarTavan = 100_000_000m;

    /// <summary>
    /// Turkish culture is used when upper-casing free text. Category and method codes use invariant
    /// casing instead: "diger" becomes "DIGER" and matches the list, whereas Turkish casing would
    /// give "DİGER" and be rejected.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Allow-list of expense categories, matched exactly with Array.IndexOf after invariant
    /// upper-casing.
    /// </summary>
    private static readonly string[] MasrafKategorileri = ["OTEL", "BENZIN", "YEMEK", "DIGER"];

    /// <summary>
    /// Allowed hand-over methods; a blank input has already been turned into NAKIT before it is
    /// matched against this list.
    /// </summary>
    private static readonly string[] TeslimYontemleri = ["NAKIT", "EFT"];
}
