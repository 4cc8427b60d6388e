/*
 * Builds multi-company reports: a current-account matrix with optional center breakdown and
 * overdue receivables, a per-account center listing, bank movements, a month's credit
 * installments, construction cost and finance figures, and stock movements. Most reports start
 * with Sec to resolve the selected companies. They then read raw data per company through
 * FirmalardaAsync, which runs the reads one company at a time. Most of those reads go through
 * OnbellekliAsync, which caches the result per company and database and runs the read inside that
 * company's context. Pure helper classes turn the raw lists into DTOs, and the service adds note
 * texts and per-company error entries. A company that fails is listed in the DTO, and the report
 * fails only when every company fails.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Patron;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

/// <summary>Patron'un çok firmalı rapor toplayıcısı.</summary>
public sealed class PatronRaporService(
    IPatronService patron,
    IPatronRepository repository,
    IPatronRaporRepository rapor,
    IOptionsMonitor<PatronOptions> secenekler,
    IConfiguration yapilandirma,
    IMemoryCache onbellek,
    ILogger<PatronRaporService> logger) : IPatronRaporService
{
    /// <summary>
    /// Shared cap of 2000 rows. It is the upper bound for the configured matrix limit, the lookup
    /// limit in CariMerkezDokumuAsync, the visible construction movement count and the per-company
    /// stock row count.
    /// </summary>
    private const int MatrisAzamiSatir = 2000;

    /// <summary>Bir bankanın toplam döneminde listelenecek en çok satır.</summary>
    public const int BankaSatirSiniri = 5000;

    /// <summary>
    /// Every per-company error entry carries this same generic text. The exception itself goes only
    /// to the log.
    /// </summary>
    private const string FirmaHataMesaji = "Bu firmanın verisi alınamadı.";

    /// <summary>Kredi listesinde ayrı satır olan bilinmeyen merkezin anahtarı — gerçek kodla çakışmaz.</summary>
    public const string MerkezsizSuzgec = "-";

    public const int InsaatHareketSiniri = 2000;
    public const int StokHareketSiniri = 2000;

    /// <summary>
    /// Accepts a four-digit year, a dash and a two-digit month from 01 to 12. A month of 13, or a
    /// single-digit month without its leading zero, does not match.
    /// </summary>
    private static readonly Regex AyBicimi = new(@"^\d{4}-(0[1-9]|1[0-2])$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Fixed start used when the "all" option is chosen for the construction reports; the range end
    /// still comes from the request.
    /// </summary>
    private static readonly DateTime InsaatTumuBaslangici = new(2000, 1, 1);

    // ====================== CARİ MATRİSİ ======================

    /// <summary>Grup içi cari kuralı, kuralın bu seçimde etkin olup olmadığı ve ortak cari paneli.</summary>
    private (PatronGrupIciKurali Kural, bool Etkin, PatronHesapKodlari.Panel Ortak) CariKapsami(
        PatronOptions o, PatronFirmaSecimi.Sonuc secim)
    {
        // Commercial settings are resolved first because the intra-group rule depends on them as
        // well as on the consolidation options and the configured companies.
        var ticari = PatronTicariSecenekleri.Coz(o.Ticari);
        var kural = PatronGrupIciKurali.Coz(o.Konsolide, CalismaFirmalari.Coz(yapilandirma), ticari);
        // The intra-group rule only applies to a consolidated view of at least two companies with
        // a non-empty rule. With a single company, every account is kept.
        var etkin = secim.Konsolide && !kural.Bos && secim.Firmalar.Count >= 2;

        // The shared account panel is returned alongside the rule so the matrix read and its cache
        // key use the same prefixes.
        return (kural, etkin, PatronCariHesabi.OrtakPaneli(o.Cari));
    }

    /// <summary>Onbelleklendiği yere yalnız ham listeyi koyar — ayırma <c>Kur</c>'un işidir.</summary>
    private async Task<PatronCariMatrisHam> CariMatrisHamAsync(
        CalismaFirmasi f, PatronGrupIciKurali kural, PatronHesapKodlari.Panel? ortak, string? merkez,
        bool yenile, CancellationToken ct) =>
        await OnbellekliAsync(f,
            $"cari-matris|{kural.Imza(f.Kod)}|or={string.Join(',', ortak?.Onekler ?? [])}|m={(merkez ?? "").Trim().ToUpperInvariant()}",
            yenile, c => rapor.CariMatrisAsync(kural.Panel(f.Kod), ortak, merkez, c), ct);

    /// <summary>Bir cari grubunun firmalar arası Alacağımız/Borcumuz/Net matrisi ve vadesi geçmiş alacakları.</summary>
    public async Task<PatronCariMatrisDto> CariMatrisAsync(string? firma, string? grup, string? merkez, bool gecikmis, bool yenile, bool merkezDetay = false, CancellationToken ct = default)
    {
        // Options are read once here so every step of this request uses the same snapshot even if
        // configuration changes meanwhile.
        var o = secenekler.CurrentValue;
        var secim = Sec(firma);
        var (kural, etkin, ortak) = CariKapsami(o, secim);
        // A blank center means no filter; otherwise the trimmed code is passed to the read, the
        // matrix build and the overdue step.
        var merkezSuzgeci = string.IsNullOrWhiteSpace(merkez) ? null : merkez.Trim();

        // Over-long center codes are rejected before any database read is made.
        if (merkezSuzgeci is { Length: > 25 })
            throw new PatronIstekHatasi("Sorumluluk merkezi kodu çok uzun.");

        var hatalar = new List<PatronFirmaHatasiDto>();
        // Each company's raw matrix is read, possibly from cache. A company that fails is added to
        // hatalar and left out, and the rest continue.
        var hamlar = await FirmalardaAsync(secim, "cari-matris", hatalar,
            async (f, c) => await CariMatrisHamAsync(f, kural, ortak, merkezSuzgeci, yenile, c), ct);

        // Rozet kirpmaktan önce tüm carilere bakar, kesilmiş listede kalmış olabilecek kartları da tanır.
        var grupAdlari = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Group names are merged across companies case-insensitively. A name already present is
        // only replaced when it is blank, so the first non-blank name seen wins.
        foreach (var (_, ham) in hamlar)
            foreach (var (anahtar, adi) in ham.GrupAdlari)
                if (!grupAdlari.TryGetValue(anahtar, out var eski) || string.IsNullOrWhiteSpace(eski))
                    grupAdlari[anahtar] = adi;
        // The configured row limit is forced into 10..MatrisAzamiSatir. For example, 5 becomes 10
        // and 10000 becomes 2000.
        var limit = Math.Clamp(o.Cari.MatrisSatirSiniri, 10, MatrisAzamiSatir);
        // Kept as a variable because the same full per-company rows also feed VadeKapsami for the
        // overdue step below.
        var firmaSatirlari = hamlar.Select(x => (x.Firma, x.Ham.Satirlar)).ToList();
        // Kur builds the visible matrix from all companies' rows, applying the group and center
        // filters, the intra-group flag and the row limit.
        var dto = PatronCariMatrisHesabi.Kur(firmaSatirlari, secim.Firmalar, secim.Secim, secim.Konsolide,
            etkin, grup, merkezSuzgeci, limit, grupAdlari);

        // Açılır liste firmanın bütün carilerinden gelir; satırların kırpılmasından etkilenmez.
        dto.MerkezSecenekleri = hamlar.SelectMany(x => x.Ham.Merkezler).GroupBy(m => m.Kod, StringComparer.OrdinalIgnoreCase)
            .Select(g => new PatronCariSecenekDto
            {
                Kod = g.Key,
                Ad = g.Select(m => m.Ad).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)),
            })
            .OrderBy(m => string.IsNullOrWhiteSpace(m.Ad) ? m.Kod : m.Ad, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Companies that could not be read are reported with the matrix rather than failing it.
        dto.FirmaHatalari = hatalar;

        // Notes explain how the figures were formed; they are built here and later steps append to
        // them.
        var notlar = new List<string>();
        if (merkezSuzgeci is not null)
            notlar.Add("Merkez süzgeci seçili: bakiyeler yalnız o sorumluluk merkezinin hareketlerinden hesaplanır; faturalanmamış irsaliye katılmaz.");
        // Shown only when the intra-group rule was actually applied, not merely configured.
        if (etkin) notlar.Add("Şirketler arası cariler (Patron:Konsolide) matrise alınmadı.");
        // The clipped-list note quotes the number of rows actually shown.
        if (dto.Kirpildi)
            notlar.Add($"Liste en büyük {dto.Satirlar.Count} cariyle sınırlı; Alacağımız / Borcumuz / Net bütün carilerden hesaplanır.");
        dto.Notlar = notlar;

        // The center breakdown is only attempted when no center filter is set.
        if (merkezDetay && merkezSuzgeci is null)
            await MerkezDetayiEkleAsync(dto, secim, yenile, ct);

        // Overdue receivables are scoped with the full per-company rows and the group filter, not
        // only the rows left after clipping.
        if (gecikmis)
            await VadesiGecmisEkleAsync(dto, firma, merkezSuzgeci,
                PatronCariMatrisHesabi.VadeKapsami(firmaSatirlari, grup), yenile, ct);

        // Any failure in the optional steps above shows up as a note instead of an exception.
        return dto;
    }

    /// <summary>Cari matrisinin her satırına sorumluluk merkezi kırılımını ekler.</summary>
    private async Task MerkezDetayiEkleAsync(PatronCariMatrisDto dto, PatronFirmaSecimi.Sonuc secim, bool yenile, CancellationToken ct)
    {
        // The breakdown is optional. Any failure other than the caller's cancellation is caught
        // below, so the matrix is still returned without center details.
        try
        {
            // Firmalardan biri okunamazsa o firmanın carileri merkez toplamından sessizce düşerdi; kırılım hiç gösterilmez.
            var hatalar = new List<PatronFirmaHatasiDto>();
            // Each company's bulk center balances are cached under one fixed key per company and
            // database, so all matrix requests share that entry.
            var bakiyeler = await FirmalardaAsync(secim, "cari-merkez-toplu", hatalar, (f, c) =>
                OnbellekliAsync(f, "cari-merkez-toplu", yenile, rapor.CariMerkezBakiyeleriTopluAsync, c), ct);

            // Throwing routes to the catch block, so no row keeps a breakdown built from only some
            // of the companies.
            if (hatalar.Count > 0)
                throw new InvalidOperationException("Merkez kırılımı bazı firmalarda okunamadı.");

            // Maps company code to a lookup by account code. A lookup returns an empty sequence
            // for an unknown key, so accounts without center balances simply add nothing.
            var fazlaliklar = bakiyeler.ToDictionary(
                x => x.Firma.Kod,
                x => x.Ham.ToLookup(b => b.CariKod, StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);
            foreach (var satir in dto.Satirlar)
            {
                // Collects each company and center piece of this one matrix row before they are
                // merged.
                var parcalar = new List<(string Firma, string? Merkez, string? MerkezAd, decimal Tutar, int Adet)>();
                // A row can span several companies, each with its own cell.
                foreach (var alan in satir.Firmalar)
                {
                    // Companies without a balance lookup are skipped.
                    if (!fazlaliklar.TryGetValue(alan.FirmaKod, out var firmaCarileri))
                        continue;

                    // A cell may hold several comma-separated account codes, for example "120.01,
                    // 120.02". Each code's balances are added separately.
                    foreach (var kod in alan.CariKod.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        foreach (var b in firmaCarileri[kod])
                            parcalar.Add((alan.FirmaKod, b.MerkezKod, b.MerkezAd, b.Bakiye, b.Adet));
                }

                // MerkezSatirlari merges the pieces into per-center lines for the row.
                IReadOnlyList<PatronCariMerkezSatiriDto> satirDetay = PatronCariMatrisHesabi.MerkezSatirlari(parcalar);
                // BekleyenIrsaliyePayi gives the part of the row total that the center lines do
                // not account for.
                satir.MerkezDetayi = new PatronCariMatrisMerkezDetayDto
                {
                    Satirlar = satirDetay,
                    BekleyenIrsaliye = PatronCariMatrisHesabi.BekleyenIrsaliyePayi(satir.Toplam, satirDetay),
                };
            }

            // The flag is set only after every row has been processed without error.
            dto.MerkezDetayli = true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // The catch clears every row's detail so that no partially filled breakdown remains
            // visible, and then appends an explanatory note.
            logger.LogError(ex, "Cari matrisi: sorumluluk merkezi kırılımı okunamadı");
            foreach (var satir in dto.Satirlar) satir.MerkezDetayi = null;
            dto.MerkezDetayli = false;
            // Notes are replaced by a new collection with the extra message appended, rather than
            // changed in place.
            dto.Notlar = [.. dto.Notlar, "Sorumluluk merkezi kırılımı şu an okunamadı."];
        }
    }

    /// <summary>Cari matrisine vadesi geçmiş alacakları ekler.</summary>
    private async Task VadesiGecmisEkleAsync(PatronCariMatrisDto dto, string? firma, string? merkez, Func<string, string, bool> kapsamda, bool yenile, CancellationToken ct)
    {
        // The overdue step is optional. On any failure other than the caller's cancellation, the
        // matrix is returned without it.
        try
        {
            // Konsolide/grup süzgeciyle gelen satır anahtarları tek kaynaktır; cari seçimi aynı kompozit anahtarı verir.
            var nakit = await patron.VadesiGecmisKalemleriAsync(firma, merkez, yenile, ct);
            // Maps each (company, account code) pair in the visible rows to its row key and title.
            // If the same pair appears in two rows, the later row wins.
            var satirCarileri = new Dictionary<(string Firma, string Cari), (string Anahtar, string Unvan)>();
            foreach (var satir in dto.Satirlar)
                foreach (var alan in satir.Firmalar)
                    foreach (var kod in alan.CariKod.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        satirCarileri[(alan.FirmaKod, kod)] = (satir.Anahtar, satir.Unvan);

            // VadesiGecmis keeps the cash-flow items that fall within kapsamda and attaches them
            // to matrix rows through this map.
            var kalemler = PatronCariMatrisHesabi.VadesiGecmis(nakit.Kalemler, satirCarileri, kapsamda);

            dto.VadesiGecmis = kalemler;
            // The total is summed from the kept items and then rounded once.
            dto.VadesiGecmisToplam = PatronHesapHesabi.Yuvarla(kalemler.Sum(x => x.Tutar));

            // Notes are copied before appending, so the existing list is not modified.
            var notlar = dto.Notlar.ToList();
            notlar.Add("Vadesi geçmiş alacaklar nakit akışının cari vade kayıtlarından gelir; vadesi geçmiş tüm açık kayıtlar (tarih sınırı olmadan) sayılır.");
            if (!string.IsNullOrWhiteSpace(dto.Grup)) notlar.Add("Vadesi geçmiş alacaklar yalnız " + dto.Grup + " grubunun carilerini kapsar.");
            // A clipped cash-flow list is flagged because overdue items beyond the clip are
            // missing.
            if (nakit.KalemlerKirpildi)
                notlar.Add("Nakit akışı kalem listesi kısaltıldığı için vadesi geçmiş alacak listesi eksik olabilir.");
            dto.Notlar = notlar;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // On failure the overdue list is nulled and a note is added; the rest of the matrix is
            // unchanged.
            logger.LogError(ex, "Cari matrisi: vadesi geçmiş alacaklar okunamadı");
            dto.VadesiGecmis = null;
            dto.Notlar = [.. dto.Notlar, "Vadesi geçmiş alacaklar şu an okunamadı."];
        }
    }

    /// <summary>Bir carinin bütün sorumluluk merkezlerindeki bakiyeleri.</summary>
    public async Task<PatronCariMerkezDokumuDto?> CariMerkezDokumuAsync(string? firma, string? anahtar, bool yenile, CancellationToken ct = default)
    {
        // A null or blank key is rejected before any company is read.
        var aranan = (anahtar ?? "").Trim();
        if (aranan.Length == 0) throw new PatronIstekHatasi("Cari seçilmedi.");

        var o = secenekler.CurrentValue;
        var secim = Sec(firma);
        // Uses the same rule and shared panel as CariMatrisAsync, so the account keys match the
        // matrix.
        var (kural, etkin, ortak) = CariKapsami(o, secim);

        var hatalar = new List<PatronFirmaHatasiDto>();
        // Read without a center filter. This produces the same cache key as an unfiltered
        // CariMatrisAsync call, so the two share cached data.
        var hamlar = await FirmalardaAsync(secim, "cari-merkez", hatalar,
            async (f, c) => await CariMatrisHamAsync(f, kural, ortak, null, yenile, c), ct);
        // First build uses the 2000-row cap, without group or center filters.
        var dto = PatronCariMatrisHesabi.Kur(hamlar.Select(x => (x.Firma, x.Ham.Satirlar)).ToList(), secim.Firmalar,
            secim.Secim, secim.Konsolide, etkin, null, null, MatrisAzamiSatir);

        // Aranan cari kırpılan kısımda kaldıysa matris sınırsız yeniden kurulur.
        var satir = dto.Satirlar.FirstOrDefault(s => string.Equals(s.Anahtar, aranan, StringComparison.OrdinalIgnoreCase));
        // The unlimited rebuild only happens when the sought account was not found and the first
        // build was clipped.
        if (satir is null && dto.Kirpildi)
            dto = PatronCariMatrisHesabi.Kur(hamlar.Select(x => (x.Firma, x.Ham.Satirlar)).ToList(), secim.Firmalar,
                secim.Secim, secim.Konsolide, etkin, null, null, int.MaxValue);

        // Matching is case-insensitive on the row key.
        satir = dto.Satirlar.FirstOrDefault(s => string.Equals(s.Anahtar, aranan, StringComparison.OrdinalIgnoreCase));
        // An account missing even from the full build counts as a request error, not a server
        // failure.
        if (satir is null)
            throw new PatronIstekHatasi("Bu cari matriste yok (bakiyesi sıfır olabilir).");

        // Collects the center balances of each company in the found row.
        var firmaSatirlari = new List<(string Firma, PatronCariMerkezBakiyesi Bakiye)>();
        var notlar = new List<string>();
        // Each company cell of the found row is read separately.
        foreach (var alan in satir.Firmalar)
        {
            // The company is taken from the current selection by code, case-insensitively.
            var f = secim.Firmalar.First(x => string.Equals(x.Kod, alan.FirmaKod, StringComparison.OrdinalIgnoreCase));

            // Hücrede virgülle ayrılmış birden çok cari kodu olabilir.
            var kodlar = alan.CariKod.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A failing company is recorded and skipped, so the others still contribute.
            try
            {
                // Anahtar kod sırasından bağımsız olsun.
                var bakiyeler = await OnbellekliAsync(f, "cari-merkez|" + string.Join('|', kodlar.OrderBy(k => k, StringComparer.OrdinalIgnoreCase)), yenile,
                    c => rapor.CariMerkezBakiyeleriAsync(kodlar, c), ct);
                foreach (var b in bakiyeler) firmaSatirlari.Add((f.Kod, b));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // The error is logged with the company code; the user only sees the generic
                // message.
                logger.LogError(ex, "Cari merkez dökümü: {Firma} firmasında okunamadı", f.Kod);
                hatalar.Add(new PatronFirmaHatasiDto { FirmaKod = f.Kod, Mesaj = FirmaHataMesaji });
            }
        }

        // Throws when nothing was read and at least one company failed. This includes the case
        // where the companies that did succeed returned no balances.
        if (firmaSatirlari.Count == 0 && hatalar.Count > 0)
            throw new InvalidOperationException("Cari merkez dökümü hiçbir firmada alınamadı.");

        // Balances from all companies are merged into per-center lines.
        IReadOnlyList<PatronCariMerkezSatiriDto> merkezler =
            PatronCariMatrisHesabi.MerkezSatirlari(firmaSatirlari.Select(x => (x.Firma, x.Bakiye.MerkezKod, x.Bakiye.MerkezAd, x.Bakiye.Bakiye, x.Bakiye.Adet)));

        // Matrisin toplamı belgeler + faturalanmamış irsaliyedir; merkezlere dağılmayan pay burada açıkça kalır. Bir firma okunamadıysa pay hesaplanmaz.
        decimal bekleyen = hatalar.Count == 0
            ? PatronCariMatrisHesabi.BekleyenIrsaliyePayi(satir.Toplam, merkezler)
            : 0m;

        // The note is shown only when some part of the total is not assigned to a center.
        if (bekleyen != 0) notlar.Add("Matristeki toplam faturalanmamış irsaliyeyi de içerir; irsaliyenin sorumluluk merkezi olmadığı için ayrı satırda gösterilir.");
        // All() is true on an empty list, so this note also appears when no center balances were
        // returned.
        if (merkezler.All(m => m.MerkezKod.Length == 0))
            notlar.Add("Bu carinin hareketlerinde sorumluluk merkezi girilmemiş.");

        // FirmaHatalari lists companies whose center balances could not be read.
        return new PatronCariMerkezDokumuDto
        {
            Firma = secim.Secim, Konsolide = secim.Konsolide, Anahtar = satir.Anahtar, Unvan = satir.Unvan,
            Toplam = satir.Toplam, BekleyenIrsaliye = bekleyen,
            Satirlar = merkezler, Notlar = notlar, FirmaHatalari = hatalar,
        };
    }

    // ====================== BANKA HAREKETLERİ ======================

    /// <summary>Bir bankanın panelinde işaretli hesaplarının hareketleri, firma ve kart kırılımı içinde. Başlangıç verilmezse bitiş tarihinin ayının ilk günü.</summary>
    public async Task<PatronBankaHareketleriDto?> BankaHareketleriAsync(string? anahtar, string? firma, string? banka, string? baslangic, string? bitis, CancellationToken ct = default)
    {
        // The panel is looked up by its trimmed key without refreshing; a missing panel yields a
        // null result.
        var panel = await patron.HesapPaneliAsync((anahtar ?? "").Trim(), firma, false, ct);
        if (panel is null) return null;

        var aranan = (banka ?? "").Trim();
        // An empty bank key is a request error.
        if (aranan.Length == 0) throw new PatronIstekHatasi("Banka seçilmedi.");
        // The bank must belong to this panel, matched case-insensitively.
        var banka2 = panel.Bankalar.FirstOrDefault(x => string.Equals(x.Anahtar, aranan, StringComparison.OrdinalIgnoreCase))
            ?? throw new PatronIstekHatasi("Bu panelde böyle bir banka yok.");

        // Today's date is taken from TrZaman, and the time part is dropped.
        var bugun = TrZaman.Simdi().Date;
        // A missing end date means today.
        var bitisTarih = PatronTarihAraligi.Tarih(bitis, "bitis") ?? bugun;
        // Without a start date, the start is the first day of the end date's month. An end on the
        // 15th gives the 1st of the same month.
        var baslangicMetin = string.IsNullOrWhiteSpace(baslangic) ? new DateTime(bitisTarih.Year, bitisTarih.Month, 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : baslangic!;

        // The start and end texts are parsed and checked against today by PatronTarihAraligi.Coz.
        // Both the per-card reads and the result use its normalized texts.
        var aralik = PatronTarihAraligi.Coz(baslangicMetin, bitisTarih.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), bugun,
            1098, 0, 0);

        var satirlar = new List<PatronBankaHareketiDto>();
        var notlar = new List<string>();
        // Totals are summed over all cards and rounded only at the end.
        decimal devir = 0, kapanis = 0, girenToplam = 0, cikanToplam = 0;
        var kirpildi = false;
        var okunan = 0;

        // Aynı banka adı farklı firmalarda ayrı hesap kodu olarak geçebilir; her biri ham hareket satırı olarak ayrı gelir.
        foreach (var kart in banka2.Kartlar)
        {
            // Cancellation is checked before each card, because the card reads run one after
            // another.
            ct.ThrowIfCancellationRequested();
            PatronHesapHareketleriDto? detay;
            try
            {
                // Each card's movements are read for the normalized range with the "banka" kind.
                detay = await patron.HesapHareketleriAsync(panel.Anahtar, kart.FirmaKod, kart.Kod,
                     aralik.BaslangicMetni, aralik.BitisMetni, "banka", ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                logger.LogError(ex, "Banka hareketleri: {Firma}/{Kart} okunamadı", kart.FirmaKod, kart.Kod);
                // A failed card adds a note naming the company and the card name, or its code when
                // the name is blank.
                notlar.Add($"{kart.FirmaKod} · {(string.IsNullOrWhiteSpace(kart.Ad) ? kart.Kod : kart.Ad)} kartının hareketleri okunamadı; toplamlar eksik.");
                // The failed card's totals are left out and the loop continues.
                continue;
            }

            // A null detail is skipped and not counted as read.
            if (detay is null) continue;
            okunan++;
            devir += detay.Devir;
            kapanis += detay.KapanisBakiyesi;
            kirpildi |= detay.Kirpildi;
            // Bank debits count as money in and credits as money out. Period totals from the
            // detail are preferred, and the returned rows are summed only when those totals are
            // null.
            girenToplam += detay.DonemBorc ?? detay.Satirlar.Sum(x => x.Borc);
            cikanToplam += detay.DonemAlacak ?? detay.Satirlar.Sum(x => x.Alacak);
            foreach (var s in detay.Satirlar)
                satirlar.Add(new PatronBankaHareketiDto
                {
                    FirmaKod = detay.Firma, KartKod = detay.HesapKod, KartAd = detay.HesapAd,
                    Tarih = s.Tarih, Aciklama = s.Aciklama, BelgeNo = s.BelgeNo, EvrakEtiketi = s.EvrakEtiketi, KarsiTaraf = s.KarsiTaraf,
                    MerkezKod = s.MerkezKod, MerkezAd = s.MerkezAd,
                    Giren = s.Borc, Cikan = s.Alacak,
                });
        }

        // A bank with no cards returns empty totals. A bank whose cards all failed or returned
        // nothing is an error.
        if (okunan == 0 && banka2.Kartlar.Count > 0) throw new InvalidOperationException("Bankanın hiçbir kartının hareketi okunamadı.");

        // Sorted by date, then company, then card, using ordinal comparison for the codes.
        satirlar = satirlar.OrderBy(s => s.Tarih).ThenBy(s => s.FirmaKod, StringComparer.Ordinal).ThenBy(s => s.KartKod, StringComparer.Ordinal).ToList();
        // Center totals are computed from every collected row, before the cut to BankaSatirSiniri
        // below.
        IReadOnlyList<PatronMerkezToplamiDto> merkezler = MerkezToplamlari(satirlar);

        // Money in and money out are rounded before the row cut, so they cover the whole period.
        decimal girenTam = PatronHesapHesabi.Yuvarla(girenToplam), cikanTam = PatronHesapHesabi.Yuvarla(cikanToplam);
        // The list is sorted by ascending date, so the cut keeps the earliest BankaSatirSiniri
        // rows.
        if (satirlar.Count > BankaSatirSiniri)
        {
            satirlar = satirlar.Take(BankaSatirSiniri).ToList();
            kirpildi = true;
        }

        // The same note is used whether the clip came from a card read or from the cut above.
        if (kirpildi) notlar.Add("Aralıkta çok hareket var; liste kısaltıldı. Devir, Giren, Çıkan ve Kapanış dönemin tamamını kapsar; satırlar ve merkez toplamları yalnız görünen hareketlerden hesaplanır — aralığı daraltın.");
        return new PatronBankaHareketleriDto
        {
            PanelAnahtar = panel.Anahtar, BankaAnahtar = banka2.Anahtar, BankaAd = banka2.Ad,
            Firma = panel.Firma, Konsolide = panel.Konsolide,
            Baslangic = aralik.BaslangicMetni, Bitis = aralik.BitisMetni,
            Devir = PatronHesapHesabi.Yuvarla(devir), KapanisBakiyesi = PatronHesapHesabi.Yuvarla(kapanis),
            Giren = girenTam, Cikan = cikanTam,
            MerkezToplamlari = merkezler,
            Satirlar = satirlar, Kirpildi = kirpildi, Notlar = notlar,
        };
    }

    /// <summary>Banka hareketlerini sorumluluk merkezine göre toplar; merkezsiz satırlar en sona gider.</summary>
    internal static IReadOnlyList<PatronMerkezToplamiDto> MerkezToplamlari(IEnumerable<PatronBankaHareketiDto> satirlar) =>
        satirlar.GroupBy(s => (s.MerkezKod ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
        .Select(g =>
        {
            // Rows are grouped by trimmed center code, case-insensitively, with a null code
            // counted as empty. Money in and money out are rounded per group, and Net is the
            // difference of those rounded values.
            var giren = PatronHesapHesabi.Yuvarla(g.Sum(x => x.Giren));
            var cikan = PatronHesapHesabi.Yuvarla(g.Sum(x => x.Cikan));
            // The name is the first non-blank name in the group. Rows with an empty code form one
            // group that is sorted last, and the other groups are ordered by name, or by code when
            // the name is blank.
            return new PatronMerkezToplamiDto { MerkezKod = g.Key, MerkezAd = g.Select(x => x.MerkezAd).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)), Giren = giren, Cikan = cikan, Net = PatronHesapHesabi.Yuvarla(giren - cikan), Adet = g.Count() };
        })
        .OrderBy(m => m.MerkezKod.Length == 0 ? 1 : 0).ThenBy(m => string.IsNullOrWhiteSpace(m.MerkezAd) ? m.MerkezKod : m.MerkezAd, StringComparer.CurrentCultureIgnoreCase)
        .ToList();

    // ====================== KREDİ TAKİBİ ======================

    /// <summary>Bir ayın kredi taksitleri, bütün seçili firmalardan.</summary>
    public async Task<PatronKrediAyiDto?> KrediAyiAsync(string? firma, string ay, string? merkez, bool yenile, CancellationToken ct = default)
    {
        // The month must be trimmed yyyy-MM text or the literal "sonra"; anything else, including
        // null, is rejected.
        var ayMetni = (ay ?? "").Trim();
        if (ayMetni != "sonra" && !AyBicimi.IsMatch(ayMetni))
            throw new PatronIstekHatasi("'ay' yyyy-AA biçiminde ya da 'sonra' olmalı.");

        var o = secenekler.CurrentValue;
        var secim = Sec(firma);
        var bugun = TrZaman.Simdi().Date;
        // The calendar length is held to 1..36 months and the overdue window to 0..3650 days.
        var takvim = Math.Clamp(o.Kredi.TakvimAySayisi, 1, 36);
        var pencere = Math.Clamp(o.Kredi.GecikmisPencereGun, 0, 3650);

        var hatalar = new List<PatronFirmaHatasiDto>();
        // Each company yields its installments for the requested month; a failed company goes into
        // hatalar.
        var paylar = await FirmalardaAsync(secim, "kredi-ay", hatalar, async (f, c) =>
        {
            // The raw credit data is cached under a key containing today's date, so a new day uses
            // a new entry.
            var ham = await OnbellekliAsync(f, $"kredi-ham|{bugun:yyyyMMdd}", yenile, c2 => repository.KrediAsync(bugun, c2), c);

            IReadOnlyList<PatronKrediMerkezSatiri> kanit;
            // Contract center evidence is optional. If it fails (except on cancellation) a warning
            // is logged and installments are still listed, without centers.
            try { kanit = await OnbellekliAsync(f, "kredi-merkez", yenile, c2 => rapor.KrediMerkezleriAsync(c2), c); }
            catch (Exception ex) when (ex is not OperationCanceledException) { logger.LogWarning(ex, "Kredi sözleşmesi merkezleri {Firma} firmasında okunamadı", f.Kod); kanit = []; }

            return AyTaksitleri(f.Kod, ham, kanit, bugun, takvim, pencere, ayMetni);
        }, ct);

        // Item2 is each company's installment list.
        var taksitler = paylar.SelectMany(x => x.Item2).ToList();
        // Only installments without a currency type enter the plain amount totals.
        var tam = taksitler.Where(x => x.DovizCinsi is null).ToList();

        // Center totals are built from all installments without a currency type, before the center
        // filter. They therefore always show every center.
        IReadOnlyList<PatronKrediAyMerkezDto> merkezler = tam
            .GroupBy(x => (x.MerkezKod ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => new PatronKrediAyMerkezDto
            {
                MerkezKod = g.Key,
                MerkezAd = g.Select(x => x.MerkezAd).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)),
                Tutar = PatronHesapHesabi.Yuvarla(g.Sum(x => x.Tutar)), Adet = g.Count(),
            })
            .OrderBy(m => m.MerkezKod.Length == 0 ? 1 : 0).ThenBy(m => string.IsNullOrWhiteSpace(m.MerkezAd) ? m.MerkezKod : m.MerkezAd, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The trimmed filter selects a center code case-insensitively, or "-" for installments
        // without a center.
        var suzgec = (merkez ?? "").Trim();
        IEnumerable<PatronKrediAyTaksitiDto> gosterilenListe = taksitler;
        if (suzgec.Length > 0)
            gosterilenListe = suzgec == MerkezsizSuzgec
                ? taksitler.Where(x => string.IsNullOrWhiteSpace(x.MerkezKod))
                : taksitler.Where(x => string.Equals(x.MerkezKod, suzgec, StringComparison.OrdinalIgnoreCase));

        var goruntulenen = gosterilenListe.ToList();
        // Planned and estimated totals and the count use only displayed rows without a currency
        // type.
        var tam2 = goruntulenen.Where(x => x.DovizCinsi is null).ToList();
        var notlar = new List<string>();
        // The center notes look at every installment, not just the filtered ones.
        if (taksitler.Count > 0)
        {
            if (taksitler.All(x => string.IsNullOrWhiteSpace(x.MerkezKod)))
                notlar.Add("Kredi sözleşmelerinin hareketlerinde sorumluluk merkezi bulunamadı; merkez dökümü yok.");
            else if (taksitler.Any(x => string.IsNullOrWhiteSpace(x.MerkezKod)))
                notlar.Add("Merkezi bulunamayan sözleşmelerin taksitleri \"Merkezsiz\" satırında toplanır. Sözleşmenin merkezi, kartının hareketlerinde en yüksek tutarlı merkezdir.");
        }

        // Currency installments are totalled per currency in key order. Rows are sorted by due
        // date, company, contract and installment number.
        return new PatronKrediAyiDto
        {
            Firma = secim.Secim, Konsolide = secim.Konsolide, Ay = ayMetni,
            Merkez = suzgec.Length == 0 ? null : suzgec,
            Planlanan = PatronHesapHesabi.Yuvarla(tam2.Where(x => !x.Tahmini).Sum(x => x.Tutar)),
            Tahmini = PatronHesapHesabi.Yuvarla(tam2.Where(x => x.Tahmini).Sum(x => x.Tutar)),
            Adet = tam2.Count,
            DovizliToplamlar = goruntulenen
                .Where(x => x.DovizCinsi is not null)
                .GroupBy(x => x.DovizCinsi!.Value)
                .OrderBy(g => g.Key)
                .Select(g => new PatronKrediAyDovizDto { DovizCinsi = g.Key, Tutar = PatronHesapHesabi.Yuvarla(g.Sum(x => x.Tutar)), Adet = g.Count() })
                .ToList(),
            MerkezToplamlari = merkezler,
            Satirlar = goruntulenen.OrderBy(x => x.Vade).ThenBy(x => x.FirmaKod, StringComparer.Ordinal).ThenBy(x => x.SozlesmeKod, StringComparer.Ordinal).ThenBy(x => x.TaksitNo).ToList(),
            Notlar = notlar, FirmaHatalari = hatalar,
        };
    }

    /// <summary>Firmanın ay taksitleri; her sözleşmenin merkezi, kanıt satırlarındaki en yüksek tutarlı merkezdir.</summary>
    internal static IReadOnlyList<PatronKrediAyTaksitiDto> AyTaksitleri(string firmaKod, PatronKrediHam ham, IReadOnlyList<PatronKrediMerkezSatiri> kanit,
        DateTime bugun, int takvimAySayisi, int gecikmisPencereGun, string ay)
    {
        // Each contract gets the center with the highest amount, and ties go to the ordinally
        // smaller code. With A=100, B=300 and C=300, the contract gets B.
        var merkezler = kanit
            .GroupBy(k => k.SozlesmeKod.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g =>
            {
                var en = g.OrderByDescending(x => x.Tutar).ThenBy(x => x.MerkezKod, StringComparer.Ordinal).First();
                return (en.MerkezKod, en.MerkezAd);
            }, StringComparer.OrdinalIgnoreCase);

        // The computed map is passed on so each installment carries its contract's center.
        return PatronKrediHesabi.AyTaksitleri(firmaKod, ham.Sozlesmeler, ham.Taksitler, bugun,
            takvimAySayisi, gecikmisPencereGun, ay, merkezler);
    }

    // ====================== İNŞAAT MALİYET – FİNANS ======================

    /// <summary>Seçili firmaların projeli hareketlerini okur; inşaat raporlarının ortak girdisi.</summary>
    private async Task<InsaatOkuma> InsaatOkuAsync(string? firma, string? baslangic, string? bitis, bool tumu, bool yenile, CancellationToken ct)
    {
        // Shared by all three construction reports, so they resolve the selection, range and rule
        // the same way.
        var o = secenekler.CurrentValue;
        var secim = Sec(firma);
        var (kural, etkin, _) = CariKapsami(o, secim);
        var bugun = TrZaman.Simdi().Date;

        // The "all" option starts at the fixed early date and allows a much wider span. Otherwise
        // the requested range is used.
        var aralik = tumu ? PatronTarihAraligi.Coz(InsaatTumuBaslangici.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), bitis, bugun, 40000, 0, 0)
                          : PatronTarihAraligi.Coz(baslangic, bitis, bugun, 1098, 0, 0);

        var uyarilar = new List<string>();
        // Resolving the project classes may add warnings, which are later shown as notes.
        var siniflar = o.Proje.Siniflar(uyarilar);

        var hatalar = new List<PatronFirmaHatasiDto>();
        // The cache key includes both normalized range texts, so each range has its own entry per
        // company.
        var firmalar = await FirmalardaAsync(secim, "insaat", hatalar, (f, c) =>
            OnbellekliAsync(f, $"insaat|{aralik.BaslangicMetni}|{aralik.BitisMetni}", yenile,
                async c2 => await rapor.InsaatSatirlariAsync(aralik.Baslangic, aralik.Bitis, c2), c), ct);

        // The intra-group rule is passed on only when it is active. Customer account prefixes come
        // from the chart settings.
        return new InsaatOkuma(secim, aralik, tumu, siniflar, o.Proje.NetFinansDuser,
            etkin ? kural : null, firmalar ?? [], hatalar, uyarilar, PatronGrafikHesabi.AlacakOnekleri(o.Grafik.AlacakCariOnekleri));
    }

    /// <summary>
    /// Builds the construction summary by computing each company separately and then merging the
    /// results.
    /// </summary>
    public async Task<PatronInsaatDto> InsaatAsync(string? firma, string? baslangic, string? bitis, bool tumu, bool yenile, CancellationToken ct = default)
    {
        var okuma = await InsaatOkuAsync(firma, baslangic, bitis, tumu, yenile, ct);

        // Kur computes one company's part with the shared classes, range, rule and customer
        // prefixes.
        var parcalar = okuma.Firmalar.Select(x => PatronInsaatHesabi.Kur(x.Item1.Kod, x.Item2, okuma.Aralik, okuma.Siniflar,
            okuma.NetFinansDuser, okuma.GrupIci, okuma.MusteriOnekleri)).ToList();
        // Birlestir merges the per-company parts and applies the net finance setting.
        var dto = PatronInsaatHesabi.Birlestir(parcalar, okuma.NetFinansDuser);
        dto.Firma = okuma.Secim.Secim;
        dto.Konsolide = okuma.Secim.Konsolide;
        dto.Baslangic = okuma.Aralik.BaslangicMetni;
        dto.Bitis = okuma.Aralik.BitisMetni;
        dto.Tumu = okuma.Tumu;
        dto.FirmaHatalari = okuma.Hatalar;

        // Tümü seçiliyse başlangıç en erken hareketin tarihidir.
        if (okuma.Tumu)
        {
            // With "all", the reported start is the earliest movement date across companies, or
            // the range end when there are no movements.
            var erken = okuma.Firmalar.SelectMany(x => x.Item2).Select(h => h.Tarih.Date).DefaultIfEmpty(okuma.Aralik.Bitis).Min();
            dto.Baslangic = erken.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        // Class warnings come after the notes produced by Birlestir.
        var notlar = dto.Notlar.ToList();
        notlar.AddRange(okuma.Uyarilar);
        // The amount is formatted with Turkish number formatting.
        if (dto.RolsuzDalreza.Adet > 0)
            notlar.Add($"{dto.RolsuzDalreza.Adet} alış/masraf satırı ({dto.RolsuzDalreza.Tutar.ToString("N2", CultureInfo.GetCultureInfo("tr-TR"))} ₺) rolü belirlenemeyen projelerde olduğu için " +
                "Maliyet'e de Finans'a da alınmadı (proje grup kodu ya da adı maliyet/finans/satış değil).");
        if (dto.Siniflanmayan.Adet > 0)
            notlar.Add($"{dto.Siniflanmayan.Adet} etiketli hareket hiçbir ölçüte girmedi (tahsilat dışı makbuz, dekont …).");
        dto.Notlar = notlar;
        return dto;
    }

    /// <summary>Bir ölçütün dönemdeki kırılımı; maliyette masraf grubuna, öteki ölçütlerde cariye göre.</summary>
    public async Task<PatronInsaatKirilimiDto> InsaatKirilimiAsync(string? firma, string? baslangic, string? bitis, bool tumu, string? olcut, string? merkez, bool yenile, CancellationToken ct = default)
    {
        // An unknown measure name is a request error, raised before any data is read.
        var secilenOlcut = PatronInsaatOlcutu.Coz(olcut)
            ?? throw new PatronIstekHatasi("'olcut' maliyet | finans | satis | tahsilat olmalı.");

        // Reads the same shared input as InsaatAsync.
        var okuma = await InsaatOkuAsync(firma, baslangic, bitis, tumu, yenile, ct);
        var merkezSuzgeci = string.IsNullOrWhiteSpace(merkez) ? null : merkez.Trim();

        // Firmaların satırları koda göre tek satırda birleşir.
        var satirlar = okuma.Firmalar.SelectMany(x =>
            PatronInsaatHesabi.Kirilim(x.Item1.Kod, x.Item2, okuma.Aralik, okuma.Siniflar, secilenOlcut,
                merkezSuzgeci, okuma.GrupIci, okuma.MusteriOnekleri))
            .GroupBy(s => s.Kod, StringComparer.OrdinalIgnoreCase)
            .Select(g => new PatronInsaatKirilimSatiriDto
            {
                Kod = g.Key,
                Ad = g.Select(x => x.Ad).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)) ?? g.Key,
                Tutar = PatronHesapHesabi.Yuvarla(g.Sum(x => x.Tutar)),
                Adet = g.Sum(x => x.Adet), Miktar = PatronBirlestirme.MiktarBirlestir(g.Select(x => (x.Miktar, x.Birim)), out var birim),
                Birim = birim, Kirilimsiz = g.Any(x => x.Kirilimsiz),
            })
            // Kırılımsız satırlar listenin sonuna geçer.
            .OrderBy(x => x.Kirilimsiz ? 1 : 0).ThenByDescending(x => Math.Abs(x.Tutar))
            .ThenBy(x => x.Ad, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The cost measure is grouped by expense group; the other measures are grouped by account.
        var maliyetKirilimi = secilenOlcut == "maliyet";
        // Merkez adı hareketlerden gelir.
        var merkezAdi = merkezSuzgeci is null or "-" ? null
            : okuma.Firmalar.SelectMany(x => x.Item2).Where(h => PatronInsaatHesabi.MerkezEslesir(merkezSuzgeci, PatronInsaatHesabi.MerkezKodu(h)))
                .Select(PatronInsaatHesabi.MerkezAdi).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a));

        // The total and count are summed from the merged lines.
        return new PatronInsaatKirilimiDto
        {
            Firma = okuma.Secim.Secim, Konsolide = okuma.Secim.Konsolide,
            Baslangic = okuma.Aralik.BaslangicMetni, Bitis = okuma.Aralik.BitisMetni, Tumu = okuma.Tumu,
            Olcut = secilenOlcut, Merkez = merkezSuzgeci, MerkezAd = merkezAdi,
            Gruplama = maliyetKirilimi ? "masraf_grubu" : "cari",
            Toplam = PatronHesapHesabi.Yuvarla(satirlar.Sum(s => s.Tutar)), Adet = satirlar.Sum(s => s.Adet),
            Satirlar = satirlar, Notlar = okuma.Uyarilar, FirmaHatalari = okuma.Hatalar,
        };
    }

    /// <summary>Bir ölçütün hareket listesi; çok hareket varsa en yenileri gösterilir.</summary>
    public async Task<PatronInsaatHareketleriDto> InsaatHareketleriAsync(string? firma, string? baslangic, string? bitis, bool tumu, string? olcut, string? merkez, string? kod, bool yenile, CancellationToken ct = default)
    {
        // Validates the measure the same way as InsaatKirilimiAsync.
        var secilenOlcut = PatronInsaatOlcutu.Coz(olcut)
            ?? throw new PatronIstekHatasi("'olcut' maliyet | finans | satis | tahsilat olmalı.");

        var okuma = await InsaatOkuAsync(firma, baslangic, bitis, tumu, yenile, ct);
        var merkezSuzgeci = string.IsNullOrWhiteSpace(merkez) ? null : merkez.Trim();

        // The optional code narrows the movements. They are sorted by ascending date, then by
        // company.
        var hareketler = okuma.Firmalar.SelectMany(x =>
            PatronInsaatHesabi.Hareketler(x.Item1.Kod, x.Item2, okuma.Aralik, okuma.Siniflar, secilenOlcut,
                merkezSuzgeci, kod, okuma.GrupIci, okuma.MusteriOnekleri))
            .OrderBy(h => h.Tarih).ThenBy(h => h.FirmaKod, StringComparer.Ordinal)
            .ToList();

        // With 2500 movements, for example, Skip(500) keeps the 2000 newest. Toplam and Adet still
        // come from all 2500.
        var kirpildi = hareketler.Count > MatrisAzamiSatir;
        var notlar = okuma.Uyarilar.ToList();
        if (kirpildi)
            notlar.Add($"Çok hareket var; en yeni {MatrisAzamiSatir} hareket gösteriliyor. Toplam bütün hareketlerden.");

        return new PatronInsaatHareketleriDto
        {
            Firma = okuma.Secim.Secim, Konsolide = okuma.Secim.Konsolide,
            Baslangic = okuma.Aralik.BaslangicMetni, Bitis = okuma.Aralik.BitisMetni, Tumu = okuma.Tumu,
            Olcut = secilenOlcut, Merkez = merkezSuzgeci, Kod = string.IsNullOrWhiteSpace(kod) ? null : kod.Trim(),
            Toplam = PatronHesapHesabi.Yuvarla(hareketler.Sum(s => s.Tutar)), Adet = hareketler.Count,
            Satirlar = kirpildi ? hareketler.Skip(hareketler.Count - MatrisAzamiSatir).ToList() : hareketler, Kirpildi = kirpildi,
            Notlar = notlar, FirmaHatalari = okuma.Hatalar,
        };
    }

    /// <summary>Ham stok hareket satırlarını paneldeki satır şekline çevirir; kâr yalnız maliyeti bilinen satırda vardır.</summary>
    private static PatronStokHareketiDto Satir(string firmaKod, PatronStokHareketHam h, bool satis)
    {
        // A blank series becomes null.
        var seri = string.IsNullOrWhiteSpace(h.Seri) ? null : h.Seri.Trim();
        var sira = h.Sira.ToString(CultureInfo.InvariantCulture);
        // The document number is "series-sequence" when both exist, only the sequence when there
        // is no series, and only the series (possibly null) when the sequence is not positive. For
        // example, "A" with 12 gives "A-12".
        return new()
        {
            FirmaKod = firmaKod, Tarih = h.Tarih.Date,
            EvrakNo = h.Sira > 0 ? seri is null ? sira : $"{seri}-{sira}" : seri,
            EvrakTuru = EvrakTuru(h),
            CariKod = h.CariKod, CariAd = h.CariAd,
            StokKod = h.StokKod, StokAd = h.StokAd, Birim = h.Birim,
            Miktar = PatronStokHesabi.MiktarYuvarla(h.Miktar), Tutar = PatronHesapHesabi.Yuvarla(h.Tutar),
            Maliyet = satis && h.Maliyet is { } maliyet ? PatronHesapHesabi.Yuvarla(maliyet) : null,
            Kar = satis && h.Maliyet is { } maliyet2 ? PatronHesapHesabi.Yuvarla(h.Tutar - maliyet2) : null,
        };
    }

    /// <summary>Stok hareketinin tip ve evrak tipinden okunur evrak türü adı.</summary>
    internal static string EvrakTuru(PatronStokHareketHam h)
    {
        // Type values are clamped into 0..255 so that the byte casts cannot wrap. An unrecognized
        // result falls back to "Evrak" followed by the raw document type number.
        var belirlenen = Application.Common.StokHareketTipi.Belirle((byte)Math.Clamp(h.Tip, 0, 255), (byte)Math.Clamp(h.EvrakTip, 0, 255), (byte)(h.Iade ? 1 : 0), h.CariKod);
        return belirlenen switch
        {
            "giris_fatura" => "Alış faturası",
            "cikis_fatura" => "Satış faturası",
            "giris_irsaliye" => "Alış irsaliyesi",
            "cikis_irsaliye" => "Satış irsaliyesi",
            "satis_iade" => "Satış iadesi",
            "satis_iade_iptal" => "Satış iadesi iptali",
            "dalreza_iade" => "Alış iadesi",
            "depo_giris" or "depo_giris_iade" => "Depo giriş fişi",
            "depo_cikis" or "depo_cikis_iade" => "Depo çıkış fişi",
            "stok_virman" => "Stok virman",
            "transfer" => "Depolar arası transfer",
            _ => "Evrak " + h.EvrakTip.ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Direction values used in the request and in the result.
    /// </summary>
    public const string StokYonSatis = "satis";
    public const string StokYonTum = "tum";

    /// <summary>Seçili firmaların stok hareketleri; kolon/kod/grup/yön filtreleri her firmaya aynen uygulanır.</summary>
    public async Task<PatronStokHareketleriDto> StokHareketleriAsync(string? firma, string? baslangic, string? bitis, string? kirilim, string? kod, string? grup, string? yon, CancellationToken ct = default)
    {
        // Unlike the other reports, the stock reads are not cached, and the refresh flag is not
        // taken.
        var o = secenekler.CurrentValue;
        var secim = Sec(firma);
        var (kural, etkin, _) = CariKapsami(o, secim);
        var bugun = TrZaman.Simdi().Date;
        var aralik = PatronTarihAraligi.Coz(baslangic, bitis, bugun, 1098, 0, 0);

        // The requested breakdown is resolved with the configured default, and its column is
        // passed to the read.
        var secilen = PatronStokKirilimi.Coz(kirilim, o.Stok.Kirilim());
        var kolon = PatronStokKirilimi.Kolon(secilen);
        // Only "tum" (case-insensitive) selects all directions. Null, blank or any other value
        // means sales.
        var satis = !string.Equals((yon ?? "").Trim(), StokYonTum, StringComparison.OrdinalIgnoreCase);

        var hatalar = new List<PatronFirmaHatasiDto>();
        var firmalar = await FirmalardaAsync(secim, "stok-hareket", hatalar, async (f, c) =>
        {
            List<PatronStokHareketHam> liste;
            // The read runs inside the company's context, because it does not go through
            // OnbellekliAsync.
            using (CalismaFirmasiBaglami.Kullan(f.Kod))
            {
                IReadOnlyList<PatronStokHareketHam> tum = await rapor.StokHareketleriAsync(kolon, kod?.Trim(), grup?.Trim(), aralik.Baslangic, aralik.Bitis, satis, 2000, c);
                // When the intra-group rule is active, movements to intra-group accounts are
                // dropped. Rows without an account are kept.
                liste = etkin ? [.. tum.Where(h => h.CariKod is null || !kural.Kapsar(f.Kod, h.CariKod))] : [.. tum];
            }
            return liste;
        }, ct);

        // Her firmadan en çok sınır kadar satır alınır; birleşik liste yeniden eskiye sıralanır.
        var satirlar = firmalar.SelectMany(x =>
            (x.Ham.Count > MatrisAzamiSatir ? x.Ham.Take(MatrisAzamiSatir).ToList() : x.Ham).Select(h => Satir(x.Firma.Kod, h, satis)))
            .OrderByDescending(s => s.Tarih).ThenBy(s => s.FirmaKod, StringComparer.Ordinal)
            .ToList();
        // The note is set when any company returned more than the cap.
        var kirpildi = firmalar.Any(x => x.Ham.Count > MatrisAzamiSatir);

        // The total covers every row, while cost and profit cover only rows with a known cost.
        var toplamTutar = PatronHesapHesabi.Yuvarla(satirlar.Sum(s => s.Tutar));
        var maliyetli = satirlar.Where(s => s.Maliyet is not null).ToList();
        var maliyeti = satis && maliyetli.Count > 0
            ? PatronHesapHesabi.Yuvarla(maliyetli.Sum(s => s.Maliyet!.Value)) : (decimal?)null;
        // Profit is the revenue of the costed rows minus their cost. It is null when no row has a
        // cost.
        decimal? kar = maliyeti is null ? null : PatronHesapHesabi.Yuvarla(maliyetli.Sum(s => s.Tutar) - maliyeti.Value);

        // Kâr kapsam oranı: maliyeti bilinen satırların tutarının toplam tutara oranı.
        var kapsam = satis && toplamTutar > 0
            ? Math.Round((double)(maliyetli.Sum(s => s.Tutar) / satirlar.Sum(s => s.Tutar)), 4)
            : 0d;

        // Units are compared case-insensitively, so "KG" and "kg" count as one, and a null unit
        // becomes empty. A total quantity is given only for a single unit.
        var birimler = satirlar.Select(s => s.Birim ?? "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var miktar = birimler.Count == 1 ? PatronStokHesabi.MiktarYuvarla(satirlar.Sum(s => s.Miktar)) : (decimal?)null;

        var notlar = new List<string>();
        if (kirpildi) notlar.Add($"Çok hareket var; her firmada en yeni {MatrisAzamiSatir} hareket gösteriliyor.");
        // Shown for sales when at least one row lacks a cost.
        if (satis && maliyetli.Count < satirlar.Count && satirlar.Count > 0) notlar.Add("Bazı satış satırlarında maliyet kaydı yok; kâr yalnız maliyet kaydı olan satırlar içindir.");

        // The unit is reported only when there is a single, non-empty one.
        return new PatronStokHareketleriDto
        {
            Firma = secim.Secim, Konsolide = secim.Konsolide,
            Baslangic = aralik.BaslangicMetni, Bitis = aralik.BitisMetni,
            Yon = satis ? StokYonSatis : StokYonTum, Kirilim = secilen,
            Kod = string.IsNullOrWhiteSpace(kod) ? null : kod.Trim(),
            Grup = string.IsNullOrWhiteSpace(grup) ? null : grup.Trim(),
            Miktar = miktar, Birim = birimler.Count == 1 && birimler[0].Length > 0 ? birimler[0] : null,
            Tutar = toplamTutar, Maliyet = maliyeti, Kar = kar, KarKapsamOrani = kapsam,
            Adet = satirlar.Count, Satirlar = satirlar, Kirpildi = kirpildi,
            Notlar = notlar, FirmaHatalari = hatalar,
        };
    }

    // ====================== paylaşılan ======================

    private PatronFirmaSecimi.Sonuc Sec(string? firma)
    {
        // The selection is resolved from the configured companies, the requested company and the
        // current context company. Failure becomes a request error carrying the resolver's
        // message.
        var sonuc = PatronFirmaSecimi.Coz(CalismaFirmalari.Coz(yapilandirma), firma, CalismaFirmasiBaglami.Kod, out var hata);
        return sonuc ?? throw new PatronIstekHatasi(hata ?? "Firma çözülemedi.");
    }

    /// <summary>Firma ve veritabanı başına önbellek; okuma firmanın bağlamında yapılır.</summary>
    private async Task<T> OnbellekliAsync<T>(CalismaFirmasi f, string anahtar, bool yenile, Func<CancellationToken, Task<T>> oku, CancellationToken ct)
        where T : class
    {
        // A cache duration of zero or less turns off both cache reads and cache writes.
        var sure = secenekler.CurrentValue.OnbellekSaniye;
        // The key includes the company code and its database, so the same report for two companies
        // never shares an entry.
        var tamAnahtar = $"patronrapor|{f.Kod}|{f.MikroVeritabani}|{anahtar}";
        // The refresh flag skips only the cache lookup; the fresh value is still stored below. The
        // typed lookup only matches a wrapper of the same T.
        if (!yenile && sure > 0 && onbellek.TryGetValue(tamAnahtar, out OnbellekKaydi<T>? kayit) && kayit is not null)
            return kayit.Deger;

        T deger;
        // The context scope stays open until the read finishes, because the await is inside the
        // using.
        using (CalismaFirmasiBaglami.Kullan(f.Kod))
            deger = await oku(ct);

        // Entries expire the given number of seconds after they are stored.
        if (sure > 0)
            onbellek.Set(tamAnahtar, new OnbellekKaydi<T>(deger), TimeSpan.FromSeconds(sure));
        return deger;
    }

    /// <summary>Okumayı seçili her firmada yapar; okunamayan firma hata listesine girer, hiçbiri okunamazsa istisna atılır.</summary>
    private async Task<List<(CalismaFirmasi Firma, T Ham)>> FirmalardaAsync<T>(PatronFirmaSecimi.Sonuc secim, string ad,
        List<PatronFirmaHatasiDto> hatalar, Func<CalismaFirmasi, CancellationToken, Task<T>> oku, CancellationToken ct)
    {
        // Companies are read one after another in selection order, so the result keeps that order.
        var sonuc = new List<(CalismaFirmasi Firma, T Ham)>();
        foreach (var f in secim.Firmalar)
        {
            // Cancellation stops the loop instead of being recorded as a company error.
            ct.ThrowIfCancellationRequested();
            try
            {
                // Each read is wrapped in SqlDeadlockYeniden.OkumaAsync, labelled with the report
                // name and company code.
                var deger = await SqlDeadlockYeniden.OkumaAsync(() => oku(f, ct), logger, "patron-rapor:" + ad + ":" + f.Kod, ct);
                sonuc.Add((f, deger));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                logger.LogError(ex, "Patron raporu {Rapor}: {Firma} firmasında alınamadı", ad, f.Kod);
                hatalar.Add(new PatronFirmaHatasiDto { FirmaKod = f.Kod, Mesaj = FirmaHataMesaji });
            }
        }

        // An empty selection returns an empty list. Otherwise at least one company must succeed.
        if (sonuc.Count == 0 && secim.Firmalar.Count > 0)
            throw new InvalidOperationException("Patron verisi hiçbir firmada alınamadı.");
        return sonuc;
    }

    /// <summary>
    /// Stores cached values in a wrapper so the typed cache lookup checks the stored type.
    /// </summary>
    private sealed record OnbellekKaydi<T>(T Deger);

    /// <summary>
    /// Bundles everything the construction reports share, so the three endpoints compute from
    /// identical input.
    /// </summary>
    private sealed record InsaatOkuma(
        PatronFirmaSecimi.Sonuc Secim,
        PatronTarihAraligi.Aralik Aralik,
        bool Tumu,
        PatronProjeSiniflari Siniflar,
        bool NetFinansDuser,
        PatronGrupIciKurali? GrupIci,
        List<(CalismaFirmasi Firma, IReadOnlyList<PatronInsaatHam> Ham)> Firmalar,
        List<PatronFirmaHatasiDto> Hatalar,
        List<string> Uyarilar,
        IReadOnlyList<string> MusteriOnekleri);
}
