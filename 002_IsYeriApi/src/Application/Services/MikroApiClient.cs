/*
 * Talks to a remote e-document HTTP API: fetches incoming invoice and dispatch-note PDFs, document
 * XML, incoming and sent document lists and taxpayer data, and submits invoices and dispatch
 * notes. Each request method first resolves the current firm's settings, builds a JSON body whose
 * Sifre field is a day-based MD5 hash of the password, POSTs it through a named HttpClient and
 * hands the raw text to a parser that reads the `result[0]` envelope. PDFs and XML are kept in a
 * 12-hour memory cache keyed by the lower-cased uuid and, when a cache folder is set, in files
 * written through a temporary file, with XML gzip-compressed. List calls page through at most ten
 * pages of 100 records. The static body builders and static parsers hold no state and can be
 * called on their own.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Application.Services;

public sealed class MikroApiClient : IMikroApiClient
{
    /// <summary>
    /// Name passed to IHttpClientFactory.CreateClient by every request here; each CreateClient call
    /// returns a new HttpClient instance, so the Timeout set right after creation applies only to
    /// that call.
    /// </summary>
    public const string HttpClientName = "mikro-api";

    /// <summary>
    /// Sent as `size` in list bodies and also used as the stop test: a raw page with fewer records
    /// than this is taken as the last page.
    /// </summary>
    private const int GelenListeSayfaBoyu = 100;
    /// <summary>
    /// Cap on pages per list call; with 100 per page at most 1000 raw records are read, and after
    /// the tenth full page the loop ends and returns what it gathered as a success.
    /// </summary>
    private const int GelenListeAzamiSayfa = 10;
    /// <summary>
    /// Fixed timeouts in seconds for the taxpayer lookup and the XML fetch; these two calls use
    /// them instead of the configured HttpTimeoutSeconds and its five-second floor.
    /// </summary>
    private const int MukellefTimeoutSaniye = 12;
    private const int XmlTimeoutSaniye = 15;

    /// <summary>Gün hash'i <paramref name="trGun"/> verilmediyse TR saatine göre hesaplanır.</summary>
    public static string GunlukSifreHash(string sifre, DateTime? trGun = null)
    {
        // The day is formatted as yyyy-MM-dd, joined to the password with one space, and the UTF-8
        // bytes are MD5-hashed into 32 lower-case hex characters. Because the default day comes
        // from Turkish local time, the value sent changes at local midnight rather than UTC
        // midnight; passing trGun pins the day so a body can be reproduced exactly.
        var tarih = (trGun ?? TrSimdi())
            .ToString("yyyy-MM-dd");
        var hash = System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(tarih + " " + sifre));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Current wall-clock time in Turkey, converted from UTC through the system time-zone database;
    /// if that zone id is not found, a fixed UTC+3 offset is used, so the daily hash and the
    /// fallback working year still get a day.
    /// </summary>
    private static DateTime TrSimdi()
    {
        try
        {
            var trSaatDilimi = TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time");
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, trSaatDilimi);
        }
        catch (TimeZoneNotFoundException)
        {
            return DateTime.UtcNow.AddHours(3);
        }
    }

    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Read through CurrentValue on every call, so a reload of the options takes effect on the next
    /// request.
    /// </summary>
    private readonly IOptionsMonitor<MikroApiOptions> _options;
    /// <summary>
    /// Holds PDF and XML byte arrays for OnbellekSuresi; keys carry a prefix per document kind
    /// followed by the lower-cased uuid.
    /// </summary>
    private readonly IMemoryCache _cache;
    private readonly ILogger<MikroApiClient> _logger;
    /// <summary>
    /// Optional; handed to MikroApiFirmaAyari.Coz together with the options and the current
    /// working-firm code.
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration? _yapilandirma;

    public MikroApiClient(
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<MikroApiOptions> options,
        IMemoryCache cache,
        ILogger<MikroApiClient> logger,
        Microsoft.Extensions.Configuration.IConfiguration? yapilandirma = null)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _cache = cache;
        _logger = logger;
        _yapilandirma = yapilandirma;
    }

    /// <summary>
    /// Same flag the request methods check; when it is false they return a not-configured result
    /// carrying the resolver's message instead of calling out.
    /// </summary>
    public bool Kullanilabilir => FirmaAyari().Kullanilabilir;

    /// <summary>
    /// Resolved anew on every call from the current options, the optional configuration and
    /// CalismaFirmasiBaglami.Kod, so the result follows whatever that code holds when the call is
    /// made.
    /// </summary>
    private MikroApiFirmaAyari FirmaAyari()
        => MikroApiFirmaAyari.Coz(_options.CurrentValue, _yapilandirma, CalismaFirmasiBaglami.Kod);

    public async Task<MikroBelgeSonuc> GelenFaturaPdfAsync(string uuid, CancellationToken ct = default)
    {
        // Settings are captured once, so the cache path, request body and timeout of this call all
        // use the same snapshot even if options change meanwhile.
        var f = FirmaAyari();
        var opts = f.Ayar;
        if (!f.Kullanilabilir)
            return MikroBelgeSonuc.Yapilandirilmamis(f.Mesaj);
        // A blank uuid is reported as not found rather than as an error, so callers handle it like
        // a missing document.
        if (string.IsNullOrWhiteSpace(uuid))
            return MikroBelgeSonuc.Bulunamadi("Belgenin ETTN'i yok.");

        // Built from the lower-cased uuid, so both letter-case spellings of one ETTN share a
        // memory entry; a zero-length cached array is ignored and the document is fetched again.
        var cacheAnahtar = "mikro-gelen-fatura-pdf:" + uuid.ToLowerInvariant();
        if (_cache.TryGetValue(cacheAnahtar, out byte[]? onbellek) && onbellek is { Length: > 0 })
            return MikroBelgeSonuc.Tamam(onbellek);

        // DiskYolu returns null when no cache folder is set or the uuid is not a GUID, which skips
        // the disk layer here and makes DiskeYazAsync return at once later.
        var diskYolu = DiskYolu(opts, uuid);
        if (diskYolu is not null && File.Exists(diskYolu))
        {
            try
            {
                var disk = await File.ReadAllBytesAsync(diskYolu, ct);
                // Only a light signature check: more than four bytes starting with '%P'. Anything
                // else counts as a corrupt file, is deleted, and the method goes on to the API; an
                // IO or permission error while reading or deleting is logged and also falls
                // through to the API.
                if (disk.Length > 4 && disk[0] == (byte)'%' && disk[1] == (byte)'P')
                {
                    _cache.Set(cacheAnahtar, disk, OnbellekSuresi);
                    return MikroBelgeSonuc.Tamam(disk);
                }
                _logger.LogWarning("Bozuk önbellek dosyası siliniyor: {Yol}", diskYolu);
                File.Delete(diskYolu);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Önbellek okunamadı, Mikro'ya gidiliyor: {Yol}", diskYolu);
            }
        }

        // Only a NotFound result starts a second request with the uuid in its other letter case.
        // For example, a lower-case uuid that is not found is asked again in upper case, while a
        // uuid with no cased letters has no other spelling and is not retried. Error and transport
        // results are returned without a retry.
        var sonuc = await GelenFaturaPdfIsteAsync(opts, uuid, ct);
        if (sonuc.Durum == MikroBelgeDurum.Bulunamadi)
        {
            var diger = MikroApiClient.AlternatifYazim(uuid);
            if (diger is not null)
            {
                var digerSonuc = await GelenFaturaPdfIsteAsync(opts, diger, ct);
                if (digerSonuc.Basarili)
                {
                    _logger.LogWarning(
                        "Mikro belge ucu ETTN'i yalnız öteki harf yazımıyla buldu — sorulan {Uuid}, bulunan {Diger}",
                        uuid, diger);
                    // The retried result replaces the first only when it succeeds; if the other
                    // spelling also fails, the original NotFound is returned.
                    sonuc = digerSonuc;
                }
            }
        }

        // Successful bytes go to memory under the lower-cased key and to disk under the
        // GUID-normalized path, so a later call with either spelling is served locally.
        if (sonuc.Basarili)
        {
            _cache.Set(cacheAnahtar, sonuc.Pdf!, OnbellekSuresi);
            await DiskeYazAsync(diskYolu, sonuc.Pdf!, ct);
        }
        return sonuc;
    }

    /// <summary>
    /// One POST to the incoming-invoice PDF endpoint. A non-success HTTP status or any exception
    /// other than caller cancellation becomes an Error result; only a body that was read in full is
    /// handed to PdfAyristir, which decides between success, NotFound and Error.
    /// </summary>
    private async Task<MikroBelgeSonuc> GelenFaturaPdfIsteAsync(MikroApiOptions opts, string uuid, CancellationToken ct)
    {
        string ham;
        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            // Configured timeout with a floor of five seconds: a setting of 0 or 3 gives 5
            // seconds, a setting of 30 gives 30.
            client.Timeout = TimeSpan.FromSeconds(Math.Max(5, opts.HttpTimeoutSeconds));
            // Endpoint paths differ in letter case between calls, some under /API/APIMethods/ and
            // some under /Api/apiMethods/; each is sent exactly as written.
            var url = opts.BaseUrl.TrimEnd('/') + "/API/APIMethods/GelenFaturaPdfV2";
            using var icerik = new StringContent(
                MikroApiClient.GelenFaturaPdfGovdesi(opts, uuid), Encoding.UTF8, "application/json");
            using var yanit = await client.PostAsync(url, icerik, ct);
            if (!yanit.IsSuccessStatusCode)
            {
                _logger.LogWarning("Mikro API taşıma hatası — HTTP {Kod}, uuid {Uuid}",
                    (int)yanit.StatusCode, uuid);
                return MikroBelgeSonuc.Hata($"Mikro API yanıt vermedi (HTTP {(int)yanit.StatusCode}).");
            }
            ham = await yanit.Content.ReadAsStringAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only caller cancellation propagates; an HttpClient timeout raises a cancellation
            // exception while this token is not cancelled, so the filter lets it fall through to
            // the general catch, where it is reported as unreachable.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Mikro API'ye ulaşılamadı — uuid {Uuid}", uuid);
            return MikroBelgeSonuc.Hata("Mikro API'ye ulaşılamadı.");
        }

        // Parsing runs after the try, so a malformed response is reported by the parser's own
        // messages and never as an unreachable API.
        return PdfAyristir(ham, uuid);
    }

    /// <summary>ETTN'in öteki harf yazımı; uuid zaten her iki yazımda aynıysa <c>null</c>.</summary>
    public static string? AlternatifYazim(string uuid)
    {
        // Lower case is tried first: mixed- or upper-case input returns its lower-case form,
        // all-lower-case input returns its upper-case form, and input without cased letters
        // returns null. Ordinal comparison keeps culture rules out of the equality test.
        var kucuk = uuid.ToLowerInvariant();
        if (!string.Equals(uuid, kucuk, StringComparison.Ordinal)) return kucuk;
        var buyuk = uuid.ToUpperInvariant();
        if (!string.Equals(uuid, buyuk, StringComparison.Ordinal)) return buyuk;
        return null;
    }

    /// <summary>
    /// Fatura → e-Fatura'ya çevirme gövdesi (FaturaToEFaturaV2). <c>FirmaNo</c> ve <c>SubeNo</c>
    /// yalnız değer verildiyse yazılır.
    /// </summary>
    public static string FaturaToEFaturaGovdesi(
        MikroApiOptions opts, string seri, int sira, int islemTipi, int? subeNo = null, DateTime? trGun = null)
    {
        // A dictionary instead of an anonymous type lets FirmaNo and SubeNo be left out entirely
        // when they have no value, rather than serialized as null. CalismaYili goes out as a
        // number: a numeric option is parsed, anything else becomes the current Turkish year.
        var kayit = new Dictionary<string, object?>
        {
            ["ApiKey"] = opts.ApiKey,
            ["CalismaYili"] = CalismaYiliSayi(opts),
            ["FirmaKodu"] = opts.FirmaKodu,
            ["KullaniciKodu"] = opts.KullaniciKodu,
            ["Sifre"] = GunlukSifreHash(opts.Sifre, trGun),
        };
        if (opts.FirmaNo is { } no) kayit["FirmaNo"] = no;
        if (subeNo is { } sube) kayit["SubeNo"] = sube;
        // This builder always sends exactly one document, as a single-element array inside the
        // data object.
        kayit["evraklar"] = new[] { new { SeriNo = seri, SiraNo = sira, IslemTipi = islemTipi } };
        // The dictionary is wrapped under a top-level `data` property, and the serializer options
        // keep every key exactly as written.
        return JsonSerializer.Serialize(new { data = kayit }, JsonSecenekleri);
    }

    /// <param name="islemTipi">1 = gönder, 2 = bağla.</param>
    public async Task<MikroFaturaGonderSonuc> FaturaToEFaturaAsync(
        string seri, int sira, int islemTipi = 1, int? subeNo = null, CancellationToken ct = default)
    {
        // Validation runs before any body is built: unusable settings, a blank series, a sequence
        // of zero or less, or an IslemTipi other than 1 or 2 returns at once without a network
        // call.
        var f = FirmaAyari();
        var opts = f.Ayar;
        if (!f.Kullanilabilir)
            return MikroFaturaGonderSonuc.Yapilandirilmamis(f.Mesaj);
        if (string.IsNullOrWhiteSpace(seri) || sira <= 0)
            return MikroFaturaGonderSonuc.Hata("Fatura seri/sıra geçersiz.");
        if (islemTipi is not (1 or 2))
            return MikroFaturaGonderSonuc.Hata(
                $"IslemTipi yalnız 1 (gönder) veya 2 (bağla) olabilir — {islemTipi} geldi.");

        // The series is trimmed before it goes into the body, while the log lines use the value as
        // passed in.
        var govde = MikroApiClient.FaturaToEFaturaGovdesi(opts, seri.Trim(), sira, islemTipi, subeNo);
        // The masked copy, with the password hash replaced by ***, is what IzleyiEkle attaches on
        // every path; the unmasked body is only sent.
        var izlenenGovde = MikroApiClient.GovdeyiMaskele(govde);
        var kronometre = Stopwatch.StartNew();
        // Declared outside the try so the catch can still attach what was obtained: a status code
        // without a body when reading the content failed, or neither when the POST itself failed.
        string? ham = null;
        int? httpKod = null;
        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            client.Timeout = TimeSpan.FromSeconds(Math.Max(5, opts.HttpTimeoutSeconds));
            var url = opts.BaseUrl.TrimEnd('/') + "/Api/apiMethods/FaturaToEFaturaV2";
            using var icerik = new StringContent(govde, Encoding.UTF8, "application/json");
            using var yanit = await client.PostAsync(url, icerik, ct);
            httpKod = (int)yanit.StatusCode;
            ham = await yanit.Content.ReadAsStringAsync(ct);
            kronometre.Stop();
            // The full raw response is logged at information level with status code and elapsed
            // milliseconds, before the status is checked, so failed calls are logged the same way.
            _logger.LogInformation(
                "FaturaToEFaturaV2 {Seri}-{Sira} IslemTipi={Tip} SubeNo={Sube} -> HTTP {Kod} ({Sure} ms): {Yanit}",
                seri, sira, islemTipi, subeNo?.ToString() ?? "(yazılmadı)", httpKod, kronometre.ElapsedMilliseconds, ham);
            // A non-success status still carries the raw body in the error and in the trace, so an
            // API message inside a 4xx or 5xx reply is kept.
            if (!yanit.IsSuccessStatusCode)
                return MikroFaturaGonderSonuc.Hata($"Mikro API yanıt vermedi (HTTP {httpKod}).", ham)
                    .IzleyiEkle(izlenenGovde, ham, httpKod, kronometre.ElapsedMilliseconds);
            return MikroApiClient.FaturaToEFaturaAyristir(ham).IzleyiEkle(izlenenGovde, ham, httpKod, kronometre.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // This path uses TasimaHatasi rather than Hata, so callers can tell an uncertain
            // outcome from a definite failure; the exception text is kept as detail and the trace
            // gets whatever status and body were read.
            kronometre.Stop();
            _logger.LogError(ex, "FaturaToEFaturaV2 {Seri}-{Sira} taşıma hatası — SONUÇ BELİRSİZ.",
                seri, sira);
            // Bağlantı kesintisi / timeout'ta belge GİTMİŞ olabilir.
            return MikroFaturaGonderSonuc.TasimaHatasi("Mikro API'ye ulaşılamadı — belge gitmiş OLABİLİR, ERP'den doğrulanmalı.", ex.Message).IzleyiEkle(izlenenGovde, ham, httpKod, kronometre.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// FaturaToEFaturaV2 yanıtından sonucu ayıklar: önce <c>success</c>, yoksa <c>IsError</c> alanına bakar.
    /// </summary>
    public static MikroFaturaGonderSonuc FaturaToEFaturaAyristir(string ham)
    {
        // Decision order on result[0]: a boolean `success` wins, where false with `errorText` is a
        // rejection carrying that text, false without it is an Error holding the raw body, and
        // true is an acceptance. Without a boolean `success`, `IsError` true is a rejection with
        // ErrorMessage and any other IsError value is an acceptance. With neither field the
        // outcome is an Error, never an assumed success.
        if (string.IsNullOrWhiteSpace(ham))
            return MikroFaturaGonderSonuc.Hata("Mikro API boş yanıt döndürdü.");
        try
        {
            using var doc = JsonDocument.Parse(ham);
            if (!doc.RootElement.TryGetProperty("result", out var result)
                || result.ValueKind != JsonValueKind.Array || result.GetArrayLength() == 0)
                return MikroFaturaGonderSonuc.Hata("Mikro API beklenmedik bir yanıt döndürdü (result yok).", ham);
            // Only the first entry of `result` is examined; further entries are ignored.
            var ilk = result[0];
            if (ilk.TryGetProperty("success", out var ok)
                && ok.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                if (ok.ValueKind == JsonValueKind.False)
                {
                    var hata = ilk.TryGetProperty("errorText", out var errorText) ? errorText.GetString() : null;
                    return hata is null
                        ? MikroFaturaGonderSonuc.Hata("Mikro fatura gönderimini reddetti.", ham)
                        : MikroFaturaGonderSonuc.Red("Mikro fatura gönderimini reddetti.", hata);
                }
                // An acceptance may carry a null uuid when the reply has no Data.list entry with a
                // usable identifier.
                return MikroFaturaGonderSonuc.Kabul(MikroApiClient.UuidCek(ilk));
            }
            if (ilk.TryGetProperty("IsError", out var isError))
            {
                if (isError.ValueKind == JsonValueKind.True)
                {
                    var hata = ilk.TryGetProperty("ErrorMessage", out var em) ? em.GetString() : null;
                    return MikroFaturaGonderSonuc.Red("Fatura gönderilemedi.", hata);
                }
                return MikroFaturaGonderSonuc.Kabul(MikroApiClient.UuidCek(ilk));
            }
            return MikroFaturaGonderSonuc.Hata(
                "Mikro yanıtında ne success ne IsError alanı var — sonuç doğrulanamadı.", ham);
        }
        catch (JsonException)
        {
            return MikroFaturaGonderSonuc.Hata("Mikro API yanıtı JSON değil.", ham);
        }
    }

    /// <summary>Başarı yanıtındaki belge kimliği (uuid) için denenen alan adları.</summary>
    private static readonly string[] UuidAlanAdlari = { "uUID", "uuid", "UUID", "Uuid", "uuId" };

    /// <summary>
    /// FaturaToEFaturaV2 başarılı yanıtındaki ETTN (<c>Data.list[0]</c>); bulunamazsa <c>null</c>.
    /// </summary>
    internal static string? UuidCek(JsonElement ilk)
    {
        // Accepts `Data` or `data`, requires an object with a non-empty `list` array, and reads
        // only its first element. JsonElement property lookup is case-sensitive, hence the several
        // spellings in UuidAlanAdlari; they are tried in order, a non-string or blank value moves
        // on to the next name, and the first usable value is returned trimmed.
        if (!ilk.TryGetProperty("Data", out var data)
            && !ilk.TryGetProperty("data", out data)) return null;
        if (data.ValueKind != JsonValueKind.Object
            || !data.TryGetProperty("list", out var liste)
            || liste.ValueKind != JsonValueKind.Array || liste.GetArrayLength() == 0) return null;
        var eleman = liste[0];
        foreach (var ad in UuidAlanAdlari)
            if (eleman.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.String)
            {
                var deger = v.GetString();
                if (deger is { Length: > 0 } && !string.IsNullOrWhiteSpace(deger)) return deger.Trim();
            }
        return null;
    }

    /// <summary>
    /// The lambda captures the dates and vkno and gets the settings snapshot and zero-based page
    /// index from GelenListeCekAsync, so only the index changes between page requests.
    /// </summary>
    public Task<MikroGelenListeSonuc> GelenFaturaListesiAsync(
        DateTime ilkTarih, DateTime sonTarih, string? vkno = null, CancellationToken ct = default) =>
        GelenListeCekAsync(
            "/Api/apiMethods/GelenFaturalarV2",
            (opts, index) => MikroApiClient.GelenFaturaListesiGovdesi(opts, ilkTarih, sonTarih, vkno, GelenListeSayfaBoyu, index),
            ct);

    /// <summary>
    /// Same pager against the dispatch-list endpoint with IrsTipi 1; GonderilenIrsaliyeListesiAsync
    /// posts to the same endpoint with IrsTipi 0 through its own loop.
    /// </summary>
    public Task<MikroGelenListeSonuc> GelenIrsaliyeListesiAsync(
        DateTime ilkTarih, DateTime sonTarih, CancellationToken ct = default) =>
        GelenListeCekAsync(
            "/API/APIMethods/EIrsaliyeListesiV2",
            (opts, index) => MikroApiClient.GelenIrsaliyeListesiGovdesi(opts, ilkTarih, sonTarih, GelenListeSayfaBoyu, index),
            ct);

    /// <summary>
    /// Gönderilen e-irsaliyeleri <c>/API/APIMethods/EIrsaliyeListesiV2</c> ucundan sayfa sayfa çeker.
    /// </summary>
    public async Task<MikroGonderilenIrsaliyeSonuc> GonderilenIrsaliyeListesiAsync(
        DateTime ilkTarih, DateTime sonTarih, CancellationToken ct = default)
    {
        // Same paging scheme as GelenListeCekAsync with a different record type: pages 0 to 9 are
        // requested in order, and an HTTP error or parse failure on any page discards the pages
        // already gathered and returns only that failure.
        var f = FirmaAyari();
        var opts = f.Ayar;
        if (!f.Kullanilabilir)
            return MikroGonderilenIrsaliyeSonuc.Yapilandirilmamis(f.Mesaj);

        var hepsi = new List<MikroGonderilenIrsaliyeKaydi>();
        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            client.Timeout = TimeSpan.FromSeconds(Math.Max(5, opts.HttpTimeoutSeconds));
            var url = opts.BaseUrl.TrimEnd('/') + "/API/APIMethods/EIrsaliyeListesiV2";
            // Example: raw page sizes 100, 100 and 42 give three requests and stop; ten full pages
            // stop at the cap after 1000 raw records.
            for (var sayfa = 0; sayfa < GelenListeAzamiSayfa; sayfa++)
            {
                var govde = MikroApiClient.GonderilenIrsaliyeListesiGovdesi(opts, ilkTarih, sonTarih, GelenListeSayfaBoyu, sayfa);
                using var icerik = new StringContent(govde, Encoding.UTF8, "application/json");
                using var yanit = await client.PostAsync(url, icerik, ct);
                if (!yanit.IsSuccessStatusCode)
                    return MikroGonderilenIrsaliyeSonuc.Hata($"Mikro API yanıt vermedi (HTTP {(int)yanit.StatusCode}).");
                var ham = await yanit.Content.ReadAsStringAsync(ct);
                var sayfaSonuc = MikroApiClient.GonderilenIrsaliyeAyristir(ham);
                if (!sayfaSonuc.Basarili)
                    return sayfaSonuc;
                // Kept records are appended before the stop test, so a short last page still
                // contributes; a full page of 100 in which 4 lack a guid adds 96 and paging
                // continues.
                hepsi.AddRange(sayfaSonuc.Belgeler);
                // The count is taken from the raw page, before records without a guid are dropped.
                if (MikroApiClient.HamKayitSayisi(ham) < GelenListeSayfaBoyu)
                    break;
            }
            return MikroGonderilenIrsaliyeSonuc.Tamam(hepsi);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Gönderilen e-irsaliye listesi alınamadı.");
            return MikroGonderilenIrsaliyeSonuc.Hata("Mikro API'ye ulaşılamadı.");
        }
    }

    /// <summary>EIrsaliyeListesiV2 gövdesi, gönderilen dal için <c>IrsTipi = 0</c>.</summary>
    public static string GonderilenIrsaliyeListesiGovdesi(MikroApiOptions opts, DateTime ilkTarih, DateTime sonTarih, int size, int index, DateTime? trGun = null) =>
        JsonSerializer.Serialize(new
        {
            data = new
            {
                FirmaKodu = opts.FirmaKodu,
                CalismaYili = CalismaYiliSayi(opts),
                KullaniciKodu = opts.KullaniciKodu,
                ApiKey = opts.ApiKey,
                Sifre = GunlukSifreHash(opts.Sifre, trGun),
                ilkTarih = ilkTarih.ToString("yyyy-MM-dd"),
                sonTarih = sonTarih.ToString("yyyy-MM-dd"),
                size,
                index,
                IrsTipi = 0,
            },
        }, JsonSecenekleri);

    /// <summary>EIrsaliyeListesiV2'nin gönderilen (IrsTipi 0) dalını çözer.</summary>
    public static MikroGonderilenIrsaliyeSonuc GonderilenIrsaliyeAyristir(string ham)
    {
        // A blank body is rejected before parsing.
        if (string.IsNullOrWhiteSpace(ham))
            return MikroGonderilenIrsaliyeSonuc.Hata("Mikro API boş yanıt döndürdü.");
        try
        {
            using var doc = JsonDocument.Parse(ham);
            if (!doc.RootElement.TryGetProperty("result", out var result)
                || result.ValueKind != JsonValueKind.Array || result.GetArrayLength() == 0)
                return MikroGonderilenIrsaliyeSonuc.Hata("Mikro API beklenmedik bir yanıt döndürdü.");
            var ilk = result[0];
            // The two phrases are matched as substrings with ordinal case-insensitive comparison;
            // any other error message is not passed on, and the caller gets a generic failure text
            // instead.
            if (ilk.TryGetProperty("IsError", out var isError) && isError.ValueKind == JsonValueKind.True)
            {
                var hata = ilk.TryGetProperty("ErrorMessage", out var em) ? em.GetString() ?? "" : "";
                // "Kayıt bulunamadı" veri yokluğudur (boş liste), arıza değil.
                if (hata.Contains("bulunamad", StringComparison.OrdinalIgnoreCase)
                    || hata.Contains("kayıt yok", StringComparison.OrdinalIgnoreCase))
                    return MikroGonderilenIrsaliyeSonuc.Tamam(Array.Empty<MikroGonderilenIrsaliyeKaydi>());
                return MikroGonderilenIrsaliyeSonuc.Hata("Gönderilen e-irsaliye listesi alınamadı.");
            }
            // Only capital-D `Data` is read here; a missing or non-object Data, or a missing or
            // non-array list, is an empty success rather than an error.
            if (!ilk.TryGetProperty("Data", out var data)
                || data.ValueKind != JsonValueKind.Object
                || !data.TryGetProperty("list", out var liste)
                || liste.ValueKind != JsonValueKind.Array)
                return MikroGonderilenIrsaliyeSonuc.Tamam(Array.Empty<MikroGonderilenIrsaliyeKaydi>());

            var belgeler = new List<MikroGonderilenIrsaliyeKaydi>(liste.GetArrayLength());
            foreach (var eleman in liste.EnumerateArray())
            {
                var guid = MikroApiClient.KirpilmisMetin(eleman, "guid");
                // Records without a non-blank guid are dropped; every other field is trimmed and
                // becomes null when absent, non-string or blank.
                if (guid is null) continue;
                belgeler.Add(new MikroGonderilenIrsaliyeKaydi(
                    Uuid: guid,
                    GibBelgeNo: MikroApiClient.KirpilmisMetin(eleman, "eIrsaliyeID"),
                    DurumKodu: MikroApiClient.KirpilmisMetin(eleman, "irsaliyeDurumKodu"),
                    DurumAciklama: MikroApiClient.KirpilmisMetin(eleman, "irsaliyeDurumAciklamasi"),
                    ZarfId: MikroApiClient.KirpilmisMetin(eleman, "zarfID"),
                    Vkn: MikroApiClient.KirpilmisMetin(eleman, "vergiKimlikNo"),
                    Unvan: MikroApiClient.KirpilmisMetin(eleman, "cariUnvan"),
                    GibDurumKodu: MikroApiClient.KirpilmisMetin(eleman, "gIBDurumKodu"),
                    GibDurumAciklama: MikroApiClient.KirpilmisMetin(eleman, "gIBDurumAciklamasi")));
            }
            return MikroGonderilenIrsaliyeSonuc.Tamam(belgeler);
        }
        catch (JsonException)
        {
            return MikroGonderilenIrsaliyeSonuc.Hata("Mikro API yanıtı JSON değil.");
        }
    }

    public async Task<MikroEIrsaliyeGonderSonuc> EIrsaliyeGonderAsync(string seri, int sira, int evrakTip = 1, CancellationToken ct = default)
    {
        // Follows the same steps as FaturaToEFaturaAsync: validate, build and mask the body, time
        // the POST, log the raw reply, then parse; evrakTip is passed into the body without a
        // range check.
        var f = FirmaAyari();
        var opts = f.Ayar;
        if (!f.Kullanilabilir)
            return MikroEIrsaliyeGonderSonuc.Yapilandirilmamis(f.Mesaj);
        if (string.IsNullOrWhiteSpace(seri) || sira <= 0)
            return MikroEIrsaliyeGonderSonuc.Hata("Evrak seri/sıra geçersiz.");

        var govde = MikroApiClient.EIrsaliyeGonderGovdesi(opts, seri.Trim(), sira, evrakTip);
        var izlenenGovde = MikroApiClient.GovdeyiMaskele(govde);
        var kronometre = Stopwatch.StartNew();
        string? ham = null;
        int? httpKod = null;
        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            client.Timeout = TimeSpan.FromSeconds(Math.Max(5, opts.HttpTimeoutSeconds));
            var url = opts.BaseUrl.TrimEnd('/') + "/Api/apiMethods/EIrsaliyeGonderV2";
            using var icerik = new StringContent(govde, Encoding.UTF8, "application/json");
            using var yanit = await client.PostAsync(url, icerik, ct);
            httpKod = (int)yanit.StatusCode;
            ham = await yanit.Content.ReadAsStringAsync(ct);
            kronometre.Stop();
            _logger.LogInformation(
                "EIrsaliyeGonderV2 {Seri}-{Sira} → HTTP {Kod} ({Sure} ms): {Yanit}",
                seri, sira, httpKod, kronometre.ElapsedMilliseconds, ham);
            if (!yanit.IsSuccessStatusCode)
                return MikroEIrsaliyeGonderSonuc
                    .Hata($"Mikro API yanıt vermedi (HTTP {httpKod}).", ham)
                    .IzleyiEkle(izlenenGovde, ham, httpKod, kronometre.ElapsedMilliseconds);

            return MikroApiClient.EIrsaliyeGonderAyristir(ham)
                .IzleyiEkle(izlenenGovde, ham, httpKod, kronometre.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            kronometre.Stop();
            _logger.LogError(ex, "EIrsaliyeGonderV2 {Seri}-{Sira} taşıma hatası — SONUÇ BELİRSİZ.",
                seri, sira);
            // Transport failures here use Hata with a message stating the outcome is uncertain,
            // with the exception text as detail and the partial trace attached.
            return MikroEIrsaliyeGonderSonuc
                .Hata("Mikro API'ye ulaşılamadı — gönderim sonucu BELİRSİZ, doğrulanmalı.", ex.Message)
                .IzleyiEkle(izlenenGovde, ham, httpKod, kronometre.ElapsedMilliseconds);
        }
    }

    /// <summary>EIrsaliyeGonderV2 yanıtını çözer; ETTN dönmüşse belge gönderilmiş sayılır.</summary>
    public static MikroEIrsaliyeGonderSonuc EIrsaliyeGonderAyristir(string ham)
    {
        // Success needs an IsError field present and not true plus a uuid from UuidCikar. IsError
        // true gives an error passed through RetOlarakIsaretle with ErrorMessage; a missing
        // IsError gives an unverifiable error; a present, non-true IsError without a uuid also
        // goes through RetOlarakIsaretle, carrying ErrorMessage or, when that is absent, the raw
        // body.
        if (string.IsNullOrWhiteSpace(ham))
            return MikroEIrsaliyeGonderSonuc.Hata("Mikro API boş yanıt döndürdü.");
        try
        {
            using var doc = JsonDocument.Parse(ham);
            if (!doc.RootElement.TryGetProperty("result", out var result)
                || result.ValueKind != JsonValueKind.Array || result.GetArrayLength() == 0)
                return MikroEIrsaliyeGonderSonuc.Hata("Mikro API beklenmedik bir yanıt döndürdü (result yok).", ham);
            var ilk = result[0];
            if (ilk.TryGetProperty("IsError", out var isError) && isError.ValueKind == JsonValueKind.True)
            {
                var hata = ilk.TryGetProperty("ErrorMessage", out var em) ? em.GetString() : null;
                return MikroEIrsaliyeGonderSonuc.Hata("e-İrsaliye gönderilemedi.", hata).RetOlarakIsaretle(hata);
            }
            if (!ilk.TryGetProperty("IsError", out _))
                return MikroEIrsaliyeGonderSonuc.Hata(
                    "Mikro yanıtında IsError alanı yok — sonuç doğrulanamadı.", ham);
            var uuid = MikroApiClient.UuidCikar(ilk);
            if (uuid is null)
            {
                var hata = ilk.TryGetProperty("ErrorMessage", out var em) ? em.GetString() : null;
                return MikroEIrsaliyeGonderSonuc
                    .Hata("e-İrsaliye gönderilmedi (Mikro hata bayrağı basmadı ama belge kimliği dönmedi).", hata ?? ham)
                    .RetOlarakIsaretle(hata);
            }
            // The uuid is attached through UuidEkle exactly as UuidCikar returned it.
            return MikroEIrsaliyeGonderSonuc.Tamam().UuidEkle(uuid);
        }
        catch (JsonException)
        {
            return MikroEIrsaliyeGonderSonuc.Hata("Mikro API yanıtı JSON değil.", ham);
        }
    }

    /// <summary>EIrsaliyeGonderV2'nin <c>result[0].Data.list[0]</c> kaydındaki uuid; yoksa <c>null</c>.</summary>
    private static string? UuidCikar(JsonElement ilk)
    {
        // Stricter than UuidCek: only capital-D `Data` is read, a shorter name list is tried in a
        // different order, and the first string-valued match is returned as is, without trimming.
        if (!ilk.TryGetProperty("Data", out var data) || data.ValueKind != JsonValueKind.Object)
            return null;
        if (!data.TryGetProperty("list", out var liste) || liste.ValueKind != JsonValueKind.Array
            || liste.GetArrayLength() == 0)
            return null;
        var eleman = liste[0];
        foreach (var ad in new[] { "uUID", "UUID", "uuid", "Uuid" })
            if (eleman.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString();
        return null;
    }

    /// <summary>
    /// Gelen fatura/irsaliye liste uçlarının ortak çekicisi; sayfa başına <see cref="GelenListeSayfaBoyu"/> kayıt,
    /// en çok <see cref="GelenListeAzamiSayfa"/> sayfa.
    /// </summary>
    private async Task<MikroGelenListeSonuc> GelenListeCekAsync(
        string yol, Func<MikroApiOptions, int, string> govdeUretici, CancellationToken ct)
    {
        // Builds one URL, then for pages 0 to 9 asks govdeUretici for the body, posts it and
        // parses it with GelenListeAyristir. The first HTTP or parse failure returns alone,
        // dropping pages already collected; otherwise records accumulate and a raw page below
        // GelenListeSayfaBoyu ends the loop.
        var f = FirmaAyari();
        var opts = f.Ayar;
        if (!f.Kullanilabilir)
            return MikroGelenListeSonuc.Yapilandirilmamis(f.Mesaj);

        var hepsi = new List<MikroGelenBelgeKaydi>();
        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            client.Timeout = TimeSpan.FromSeconds(Math.Max(5, opts.HttpTimeoutSeconds));
            var url = opts.BaseUrl.TrimEnd('/') + yol;
            for (var sayfa = 0; sayfa < GelenListeAzamiSayfa; sayfa++)
            {
                // The body is rebuilt for every page, so the password hash is computed per request
                // and follows a local midnight that passes during paging.
                using var icerik = new StringContent(govdeUretici(opts, sayfa), Encoding.UTF8, "application/json");
                using var yanit = await client.PostAsync(url, icerik, ct);
                if (!yanit.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Mikro gelen liste taşıma hatası — HTTP {Kod}, {Yol}",
                        (int)yanit.StatusCode, yol);
                    return MikroGelenListeSonuc.Hata($"Mikro API yanıt vermedi (HTTP {(int)yanit.StatusCode}).");
                }
                var ham = await yanit.Content.ReadAsStringAsync(ct);
                var sonuc = MikroApiClient.GelenListeAyristir(ham);
                if (!sonuc.Basarili)
                {
                    _logger.LogWarning("Mikro gelen liste hata döndü — {Yol}: {Mesaj}", yol, sonuc.HataMesaji);
                    return sonuc;
                }
                hepsi.AddRange(sonuc.Belgeler);
                // As in the sent-note list, a raw page shorter than GelenListeSayfaBoyu ends the loop.
                if (MikroApiClient.HamKayitSayisi(ham) < GelenListeSayfaBoyu)
                    break;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Mikro gelen listesine ulaşılamadı — {Yol}", yol);
            return MikroGelenListeSonuc.Hata("Mikro API'ye ulaşılamadı.");
        }

        return MikroGelenListeSonuc.Tamam(hepsi);
    }

    /// <summary>Gelen fatura ve gelen irsaliye listeleri aynı <c>result[0].Data.list</c> biçiminde döner.</summary>
    public static MikroGelenListeSonuc GelenListeAyristir(string ham)
    {
        // There is no blank check here: an empty body fails JSON parsing and comes back through
        // the catch as an unresolvable-response error.
        try
        {
            using var doc = JsonDocument.Parse(ham);
            if (!doc.RootElement.TryGetProperty("result", out var result)
                || result.ValueKind != JsonValueKind.Array || result.GetArrayLength() == 0)
                return MikroGelenListeSonuc.Hata("Mikro API beklenmedik bir yanıt döndürdü.");
            var ilk = result[0];
            // An error whose message contains the not-found stem becomes an empty success; any
            // other error surfaces the API's own message, or a generic text when that message is
            // blank.
            if (ilk.TryGetProperty("IsError", out var isError) && isError.ValueKind == JsonValueKind.True)
            {
                var hata = ilk.TryGetProperty("ErrorMessage", out var em) ? em.GetString() : null;
                // "Veri bulunamadı" bir aksaklık değil, boş listedir.
                if (MikroApiClient.VeriBulunamadiMi(hata))
                    return MikroGelenListeSonuc.Tamam(Array.Empty<MikroGelenBelgeKaydi>());
                return MikroGelenListeSonuc.Hata(string.IsNullOrWhiteSpace(hata) ? "Gelen belgeler Mikro'dan alınamadı." : hata);
            }
            // Data may be absent, null, an object holding `list`, or the array itself; every shape
            // other than an array of records yields an empty success.
            if (!ilk.TryGetProperty("Data", out var data) || data.ValueKind == JsonValueKind.Null)
                return MikroGelenListeSonuc.Tamam(Array.Empty<MikroGelenBelgeKaydi>());
            var liste = data.ValueKind switch
            {
                JsonValueKind.Object => data.TryGetProperty("list", out var l) ? l : default,
                JsonValueKind.Array => data,
                _ => default,
            };
            if (liste.ValueKind != JsonValueKind.Array)
                return MikroGelenListeSonuc.Tamam(Array.Empty<MikroGelenBelgeKaydi>());
            var belgeler = new List<MikroGelenBelgeKaydi>();
            foreach (var eleman in liste.EnumerateArray())
            {
                // Non-object entries are skipped without notice.
                if (eleman.ValueKind != JsonValueKind.Object) continue;
                var guid = MikroApiClient.Metin(eleman, "guid");
                if (string.IsNullOrWhiteSpace(guid)) continue; // ETTN'si olmayan kayıt atlanır
                // Invoice field names are read first and dispatch-note names are the fallback, so
                // one record type serves both endpoints; a dispatch record has no faturaTipi, so
                // BelgeTipi takes irsaliyeTipi. Values, the guid included, are kept untrimmed,
                // unlike the sent-note parser's KirpilmisMetin.
                belgeler.Add(new MikroGelenBelgeKaydi(
                    Uuid: guid,
                    ZarfId: MikroApiClient.Metin(eleman, "zarfID"),
                    BelgeTipi: MikroApiClient.Metin(eleman, "faturaTipi") ?? MikroApiClient.Metin(eleman, "irsaliyeTipi"),
                    BelgeNo: MikroApiClient.Metin(eleman, "eFaturaID") ?? MikroApiClient.Metin(eleman, "eIrsaliyeID"),
                    BelgeTuru: MikroApiClient.Metin(eleman, "faturaTuru") ?? MikroApiClient.Metin(eleman, "irsaliyeTuru"),
                    Vkn: MikroApiClient.Metin(eleman, "vergiKimlikNo"),
                    Unvan: MikroApiClient.Metin(eleman, "cariUnvan"),
                    DurumAciklama: MikroApiClient.Metin(eleman, "faturaDurumAciklamasi") ?? MikroApiClient.Metin(eleman, "irsaliyeDurumAciklamasi"),
                    GibDurumAciklama: MikroApiClient.Metin(eleman, "gIBDurumAciklamasi")));
            }
            return MikroGelenListeSonuc.Tamam(belgeler);
        }
        catch (JsonException)
        {
            return MikroGelenListeSonuc.Hata("Mikro API yanıtı çözümlenemedi.");
        }
    }

    /// <summary>
    /// Ordinal case-insensitive substring test for the not-found stem; a null message is false.
    /// </summary>
    private static bool VeriBulunamadiMi(string? mesaj) =>
        mesaj is not null && mesaj.Contains("bulunamad", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a string-valued property or null; the value is not trimmed and an empty string is
    /// returned as is.
    /// </summary>
    private static string? Metin(JsonElement kayit, string ad) =>
        kayit.TryGetProperty(ad, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    /// <summary>Number of records in the raw <c>result[0].Data</c> list, before any filtering.</summary>
    private static int HamKayitSayisi(string ham)
    {
        // Counts entries the way the paging loops need: Data as an object reads its `list`, Data
        // as an array is counted directly. Any other shape, and unparsable JSON, counts as 0,
        // which ends paging. A Data.list of 100 items returns 100 even when none has a guid.
        try
        {
            using var doc = JsonDocument.Parse(ham);
            if (!doc.RootElement.TryGetProperty("result", out var result)
                || result.ValueKind != JsonValueKind.Array || result.GetArrayLength() == 0
                || result[0].ValueKind != JsonValueKind.Object
                || !result[0].TryGetProperty("Data", out var data))
                return 0;
            var liste = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("list", out var l) ? l : data;
            return liste.ValueKind == JsonValueKind.Array ? liste.GetArrayLength() : 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Same memory, disk, then API order as GelenFaturaPdfAsync, with its own cache-key prefix but
    /// the same DiskYolu path, and without the retry in the other letter case.
    /// </summary>
    public async Task<MikroBelgeSonuc> GelenIrsaliyePdfAsync(string uuid, CancellationToken ct = default)
    {
        var f = FirmaAyari();
        var opts = f.Ayar;
        if (!f.Kullanilabilir)
            return MikroBelgeSonuc.Yapilandirilmamis(f.Mesaj);
        if (string.IsNullOrWhiteSpace(uuid))
            return MikroBelgeSonuc.Bulunamadi("Belgenin ETTN'i yok.");

        var cacheAnahtar = "mikro-gelen-irsaliye-pdf:" + uuid.ToLowerInvariant();
        if (_cache.TryGetValue(cacheAnahtar, out byte[]? onbellek) && onbellek is { Length: > 0 })
            return MikroBelgeSonuc.Tamam(onbellek);
        var diskYolu = DiskYolu(opts, uuid);
        if (diskYolu is not null && File.Exists(diskYolu))
        {
            try
            {
                var disk = await File.ReadAllBytesAsync(diskYolu, ct);
                if (disk.Length > 4 && disk[0] == (byte)'%' && disk[1] == (byte)'P')
                {
                    _cache.Set(cacheAnahtar, disk, OnbellekSuresi);
                    return MikroBelgeSonuc.Tamam(disk);
                }
                _logger.LogWarning("Bozuk önbellek dosyası siliniyor: {Yol}", diskYolu);
                File.Delete(diskYolu);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Önbellek okunamadı, Mikro'ya gidiliyor: {Yol}", diskYolu);
            }
        }

        string ham;
        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            client.Timeout = TimeSpan.FromSeconds(Math.Max(5, opts.HttpTimeoutSeconds));
            var url = opts.BaseUrl.TrimEnd('/') + "/API/APIMethods/EIrsaliyePdfV2";
            using var icerik = new StringContent(
                MikroApiClient.GelenIrsaliyePdfGovdesi(opts, uuid), Encoding.UTF8, "application/json");
            using var yanit = await client.PostAsync(url, icerik, ct);
            if (!yanit.IsSuccessStatusCode)
            {
                _logger.LogWarning("Mikro irsaliye PDF taşıma hatası — HTTP {Kod}, uuid {Uuid}",
                    (int)yanit.StatusCode, uuid);
                return MikroBelgeSonuc.Hata($"Mikro API yanıt vermedi (HTTP {(int)yanit.StatusCode}).");
            }
            ham = await yanit.Content.ReadAsStringAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Mikro API'ye ulaşılamadı — irsaliye uuid {Uuid}", uuid);
            return MikroBelgeSonuc.Hata("Mikro API'ye ulaşılamadı.");
        }

        var sonuc = MikroApiClient.GelenIrsaliyePdfAyristir(ham);
        // "Bulunamadı" beklenen bir yanıttır — yalnız gerçek hatalar uyarı olarak loglanır.
        if (!sonuc.Basarili && sonuc.Durum == MikroBelgeDurum.Hata)
            _logger.LogWarning("Mikro irsaliye PDF hata döndü — uuid {Uuid}: {Mesaj}", uuid, sonuc.HataMesaji);
        if (sonuc.Basarili)
        {
            _cache.Set(cacheAnahtar, sonuc.Pdf!, OnbellekSuresi);
            await DiskeYazAsync(diskYolu, sonuc.Pdf!, ct);
        }
        return sonuc;
    }

    /// <summary>
    /// Gelen irsaliye PDF'ini <c>IrsaliyePdf</c> alanındaki Base64 metinden çıkarır.
    /// </summary>
    public static MikroBelgeSonuc GelenIrsaliyePdfAyristir(string ham)
    {
        // Error detection accepts either convention, `success` false or `IsError` true. The
        // message comes from errorText when that property exists, else from ErrorMessage; a
        // not-found stem in it gives NotFound, any other message a generic Error.
        try
        {
            using var doc = JsonDocument.Parse(ham);
            if (!doc.RootElement.TryGetProperty("result", out var result)
                || result.ValueKind != JsonValueKind.Array || result.GetArrayLength() == 0)
                return MikroBelgeSonuc.Hata("Mikro API beklenmedik bir yanıt döndürdü.");
            var ilk = result[0];
            if ((ilk.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.False)
                || (ilk.TryGetProperty("IsError", out var isError) && isError.ValueKind == JsonValueKind.True))
            {
                var hata = ilk.TryGetProperty("errorText", out var errorText) ? errorText.GetString()
                    : ilk.TryGetProperty("ErrorMessage", out var em) ? em.GetString() : null;
                return hata?.Contains("bulunamad", StringComparison.OrdinalIgnoreCase) == true
                    ? MikroBelgeSonuc.Bulunamadi("Belge Mikro'da bulunamadı.")
                    : MikroBelgeSonuc.Hata("Belge Mikro'dan alınamadı.");
            }
            // Lower-case `data` is tried before `Data`, and a null under the first spelling also
            // falls back to the second; with neither, the document counts as not found.
            if (!ilk.TryGetProperty("data", out var data) || data.ValueKind == JsonValueKind.Null)
            {
                if (!ilk.TryGetProperty("Data", out data) || data.ValueKind == JsonValueKind.Null)
                    return MikroBelgeSonuc.Bulunamadi("Belge Mikro'da bulunamadı.");
            }
            var kayit = data.ValueKind switch
            {
                JsonValueKind.Object => data,
                JsonValueKind.Array when data.GetArrayLength() > 0 => data[0],
                _ => default,
            };
            // The record is the Data object itself or the first element of a Data array; a missing
            // IrsaliyePdf field, or an empty string in it, is NotFound rather than an error.
            if (kayit.ValueKind != JsonValueKind.Object || !kayit.TryGetProperty("IrsaliyePdf", out var base64))
                return MikroBelgeSonuc.Bulunamadi("Belge Mikro'da bulunamadı.");
            var metin = base64.GetString();
            if (metin is not { Length: > 0 })
                return MikroBelgeSonuc.Bulunamadi("Belge Mikro'da bulunamadı.");
            // Invalid Base64 throws FormatException, caught below; decoded bytes must be at least
            // five long and begin with %PDF, otherwise the content is rejected as not a PDF.
            var bayt = Convert.FromBase64String(metin);
            if (bayt.Length < 5 || bayt[0] != '%' || bayt[1] != 'P' || bayt[2] != 'D' || bayt[3] != 'F')
                return MikroBelgeSonuc.Hata("Mikro API geçerli bir PDF döndürmedi.");
            return MikroBelgeSonuc.Tamam(bayt);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return MikroBelgeSonuc.Hata("Mikro API yanıtı çözümlenemedi.");
        }
    }

    /// <summary>
    /// Incoming-invoice list body: the start date goes in `tarih` and the end in `sonTarih`, both
    /// as yyyy-MM-dd, so only the date part is sent. `uuid` is always empty and a null vkno becomes
    /// an empty Vergi_Kimlik, so every filter field is present in each request.
    /// </summary>
    public static string GelenFaturaListesiGovdesi(
        MikroApiOptions opts, DateTime ilkTarih, DateTime sonTarih, string? vkno, int size, int index,
        DateTime? trGun = null) =>
        JsonSerializer.Serialize(new
        {
            data = new
            {
                ApiKey = opts.ApiKey,
                CalismaYili = CalismaYiliSayi(opts),
                FirmaKodu = opts.FirmaKodu,
                uuid = "",
                tarih = ilkTarih.ToString("yyyy-MM-dd"),
                index,
                KullaniciKodu = opts.KullaniciKodu,
                Sifre = GunlukSifreHash(opts.Sifre, trGun),
                size,
                sonTarih = sonTarih.ToString("yyyy-MM-dd"),
                Vergi_Kimlik = vkno ?? "",
            },
        }, JsonSecenekleri);

    /// <summary>
    /// Single-document dispatch-note send body; unlike FaturaToEFaturaGovdesi it has no optional
    /// keys, and each document entry carries EvrakTip instead of IslemTipi.
    /// </summary>
    public static string EIrsaliyeGonderGovdesi(
        MikroApiOptions opts, string seri, int sira, int evrakTip, DateTime? trGun = null) =>
        JsonSerializer.Serialize(new
        {
            data = new
            {
                ApiKey = opts.ApiKey,
                CalismaYili = CalismaYiliSayi(opts),
                FirmaKodu = opts.FirmaKodu,
                KullaniciKodu = opts.KullaniciKodu,
                Sifre = GunlukSifreHash(opts.Sifre, trGun),
                evraklar = new[] { new { SeriNo = seri, SiraNo = sira, EvrakTip = evrakTip } },
            },
        }, JsonSecenekleri);

    /// <summary>
    /// Gövdedeki <c>"Sifre"</c> alanının değerini <c>***</c> ile maskeler; izlenecek gövdeler bununla kaydedilir.
    /// </summary>
    public static string GovdeyiMaskele(string govde) =>
        Regex.Replace(govde, "(\"Sifre\"\\s*:\\s*\")[^\"]*(\")", "$1***$2");

    /// <summary>EIrsaliyeListesiV2 gövdesi, gelen dal için <c>IrsTipi = 1</c>.</summary>
    public static string GelenIrsaliyeListesiGovdesi(
        MikroApiOptions opts, DateTime ilkTarih, DateTime sonTarih, int size, int index, DateTime? trGun = null) =>
        JsonSerializer.Serialize(new
        {
            data = new
            {
                FirmaKodu = opts.FirmaKodu,
                CalismaYili = CalismaYiliSayi(opts),
                KullaniciKodu = opts.KullaniciKodu,
                ApiKey = opts.ApiKey,
                Sifre = GunlukSifreHash(opts.Sifre, trGun),
                ilkTarih = ilkTarih.ToString("yyyy-MM-dd"),
                sonTarih = sonTarih.ToString("yyyy-MM-dd"),
                size,
                index,
                IrsTipi = 1,
            },
        }, JsonSecenekleri);

    /// <summary>
    /// CalismaYili is sent as the unparsed option value rather than through CalismaYiliSayi, and
    /// IrsTipi is fixed at 1, matching the incoming-list body.
    /// </summary>
    public static string GelenIrsaliyePdfGovdesi(MikroApiOptions opts, string uuid, DateTime? trGun = null) =>
        JsonSerializer.Serialize(new
        {
            data = new
            {
                FirmaKodu = opts.FirmaKodu,
                CalismaYili = opts.CalismaYili,
                KullaniciKodu = opts.KullaniciKodu,
                Sifre = GunlukSifreHash(opts.Sifre, trGun),
                ApiKey = opts.ApiKey,
                IrsTipi = 1,
                uuid,
            },
        }, JsonSecenekleri);

    /// <summary>
    /// The lookup sits inside `autoConvert`: kaynakTipi is the numeric value of the direction enum,
    /// belgeTipi is 2 for dispatch notes and 0 for every other kind, and belgeUuid is the uuid
    /// unchanged. CalismaYili goes out unparsed here as well.
    /// </summary>
    public static string EBelgeXmlGovdesi(
        MikroApiOptions opts, string uuid, MikroGelenBelgeTuru tur, MikroBelgeYonu yon = MikroBelgeYonu.Gelen, DateTime? trGun = null) =>
        JsonSerializer.Serialize(new
        {
            data = new
            {
                FirmaKodu = opts.FirmaKodu,
                CalismaYili = opts.CalismaYili,
                KullaniciKodu = opts.KullaniciKodu,
                ApiKey = opts.ApiKey,
                Sifre = GunlukSifreHash(opts.Sifre, trGun),
                autoConvert = new { kaynakTipi = (int)yon, belgeTipi = tur == MikroGelenBelgeTuru.Irsaliye ? 2 : 0, belgeUuid = uuid },
            },
        }, JsonSecenekleri);

    /// <summary>
    /// A numeric option is sent as that number; an empty or non-numeric one falls back to the
    /// current year in Turkish time, taken when the body is built.
    /// </summary>
    private static int CalismaYiliSayi(MikroApiOptions opts)
        => int.TryParse(opts.CalismaYili, out var yil) ? yil : TrSimdi().Year;

    /// <summary>
    /// Absolute lifetime of each memory entry, counted from its Set call; this class never expires
    /// disk files, it only overwrites them or deletes ones that fail its checks.
    /// </summary>
    private static readonly TimeSpan OnbellekSuresi = TimeSpan.FromHours(12);
    /// <summary>
    /// A null naming policy sends property names exactly as declared, so spellings such as uuid,
    /// ApiKey and Vergi_Kimlik reach the API unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonSecenekleri = new() { PropertyNamingPolicy = null };

    /// <summary>
    /// PDF önbellek yolu: <c>{OnbellekKlasoru}/&lt;ilk 2 karakter&gt;/&lt;uuid&gt;.pdf</c>.
    /// Klasör ayarlanmamışsa ya da uuid geçerli bir GUID değilse <c>null</c>.
    /// </summary>
    public static string? DiskYolu(MikroApiOptions opts, string uuid)
    {
        // Only GUID-shaped input produces a path, and parsing normalizes the spelling: braces,
        // case and hyphen layout collapse to the lower-case 36-character D form. An upper-case
        // uuid starting AB12 maps to folder ab and file ab12….pdf, the same file as its lower-case
        // spelling.
        if (string.IsNullOrWhiteSpace(opts.OnbellekKlasoru)) return null;
        if (!Guid.TryParse(uuid, out var guid)) return null;
        var ad = guid.ToString("D").ToLowerInvariant();
        return Path.Combine(opts.OnbellekKlasoru, ad.Substring(0, 2), ad + ".pdf");
    }

    private async Task DiskeYazAsync(string? yol, byte[] pdf, CancellationToken ct)
    {
        if (yol is null) return;
        try
        {
            // Writing to a .tmp sibling and then moving it over the target keeps a reader of the
            // final path from seeing a partly written PDF. IO and permission errors are logged and
            // swallowed, so a failed cache write does not turn a fetched document into an error;
            // cancellation is not caught.
            Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
            var gecici = yol + ".tmp";
            await File.WriteAllBytesAsync(gecici, pdf, ct);
            File.Move(gecici, yol, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Önbelleğe yazılamadı: {Yol}", yol);
        }
    }

    /// <summary>
    /// Mesajın hem "fatura" hem "bulunamad" içerip içermediğine bakar (tam eşitlik aranmaz).
    /// </summary>
    public static bool BelgeBulunamadiMesaji(string? mesaj) =>
        mesaj is { Length: > 0 }
        && mesaj.Contains("fatura", StringComparison.OrdinalIgnoreCase)
        && mesaj.Contains("bulunamad", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Instance method because it logs each outcome. An error flag counts as NotFound only when
    /// BelgeBulunamadiMesaji finds both "fatura" and the not-found stem; a message with only the
    /// stem is an Error and so gets no retry from GelenFaturaPdfAsync. Missing Data, a missing
    /// FaturaPdf or an empty string is NotFound and does get that retry.
    /// </summary>
    private MikroBelgeSonuc PdfAyristir(string ham, string uuid)
    {
        try
        {
            using var doc = JsonDocument.Parse(ham);
            if (!doc.RootElement.TryGetProperty("result", out var result)
                || result.ValueKind != JsonValueKind.Array || result.GetArrayLength() == 0)
            {
                _logger.LogWarning("Mikro API beklenmedik yanıt (result yok) — uuid {Uuid}", uuid);
                return MikroBelgeSonuc.Hata("Mikro API beklenmedik bir yanıt döndürdü.");
            }
            var ilk = result[0];
            if (ilk.TryGetProperty("IsError", out var isError) && isError.ValueKind == JsonValueKind.True)
            {
                var mesaj = ilk.TryGetProperty("ErrorMessage", out var em) ? em.GetString() : null;
                if (BelgeBulunamadiMesaji(mesaj))
                {
                    _logger.LogInformation("Mikro API belgeyi bulamadı — uuid {Uuid}: {Mesaj}", uuid, mesaj);
                    return MikroBelgeSonuc.Bulunamadi("Belge Mikro'da bulunamadı.");
                }
                _logger.LogWarning("Mikro API hata döndü — uuid {Uuid}: {Mesaj}", uuid, mesaj);
                return MikroBelgeSonuc.Hata("Belge Mikro'dan alınamadı.");
            }
            if (!ilk.TryGetProperty("Data", out var data) || data.ValueKind == JsonValueKind.Null)
                return MikroBelgeSonuc.Bulunamadi("Belge Mikro'da bulunamadı.");
            var kayit = data.ValueKind switch
            {
                JsonValueKind.Object => data,
                JsonValueKind.Array when data.GetArrayLength() > 0 => data[0],
                _ => default,
            };
            if (kayit.ValueKind != JsonValueKind.Object || !kayit.TryGetProperty("FaturaPdf", out var base64))
                return MikroBelgeSonuc.Bulunamadi("Belge Mikro'da bulunamadı.");
            var metin = base64.GetString();
            if (metin is not { Length: > 0 })
                return MikroBelgeSonuc.Bulunamadi("Belge Mikro'da bulunamadı.");
            // Decoded bytes must be at least five long and begin with %PDF; when they do not, the
            // byte count is logged along with the uuid.
            var bayt = Convert.FromBase64String(metin);
            if (bayt.Length < 5 || bayt[0] != '%' || bayt[1] != 'P' || bayt[2] != 'D' || bayt[3] != 'F')
            {
                _logger.LogWarning("Mikro API PDF olmayan içerik döndü — uuid {Uuid}, {Bayt} bayt", uuid, bayt.Length);
                return MikroBelgeSonuc.Hata("Mikro API geçerli bir PDF döndürmedi.");
            }
            return MikroBelgeSonuc.Tamam(bayt);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            _logger.LogError(ex, "Mikro API yanıtı çözümlenemedi — uuid {Uuid}", uuid);
            return MikroBelgeSonuc.Hata("Mikro API yanıtı çözümlenemedi.");
        }
    }

    /// <summary>Gelen fatura PDF'i alma gövdesi.</summary>
    public static string GelenFaturaPdfGovdesi(
        MikroApiOptions opts, string uuid, DateTime? trGun = null) =>
        JsonSerializer.Serialize(new
        {
            data = new
            {
                ApiKey = opts.ApiKey,
                FirmaKodu = opts.FirmaKodu,
                CalismaYili = opts.CalismaYili,
                KullaniciKodu = opts.KullaniciKodu,
                Sifre = GunlukSifreHash(opts.Sifre, trGun),
                uuid,
            },
        }, JsonSecenekleri);

    // === Mükellef sorgulama (EMukellefSorgulamaV2) ===

    public async Task<MikroMukellefSonuc> EMukellefSorgulaAsync(string vknTckn, CancellationToken ct = default)
    {
        // A null or blank number trims to an empty string and is rejected without a request; the
        // trimmed value is what goes into the body.
        var f = FirmaAyari();
        var opts = f.Ayar;
        if (!f.Kullanilabilir)
            return MikroMukellefSonuc.Yapilandirilmamis(f.Mesaj);

        var vkn = (vknTckn ?? string.Empty).Trim();
        if (vkn.Length == 0)
            return MikroMukellefSonuc.Hata("Vergi/TC kimlik numarası boş.");

        string ham;
        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            // Uses MukellefTimeoutSaniye, so HttpTimeoutSeconds and its five-second floor do not
            // apply to this lookup.
            client.Timeout = TimeSpan.FromSeconds(MukellefTimeoutSaniye);
            var url = opts.BaseUrl.TrimEnd('/') + "/API/APIMethods/EMukellefSorgulamaV2";
            using var icerik = new StringContent(
                MikroApiClient.EMukellefGovdesi(opts, vkn), Encoding.UTF8, "application/json");
            using var yanit = await client.PostAsync(url, icerik, ct);
            if (!yanit.IsSuccessStatusCode)
            {
                _logger.LogWarning("Mikro e-mükellef taşıma hatası — HTTP {Kod}", (int)yanit.StatusCode);
                return MikroMukellefSonuc.Hata($"Mikro API yanıt vermedi (HTTP {(int)yanit.StatusCode}).");
            }
            ham = await yanit.Content.ReadAsStringAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Mikro e-mükellef sorgusuna ulaşılamadı.");
            return MikroMukellefSonuc.Hata("Mikro API'ye ulaşılamadı.");
        }

        // Any raw API error text carried by the result is logged as a warning; the result itself
        // is returned unchanged.
        var sonuc = MikroApiClient.MukellefAyristir(ham);
        var mesaj = sonuc.HamMikroHatasi;
        if (mesaj is { Length: > 0 })
            _logger.LogWarning("Mikro e-mükellef hata döndü: {Mesaj}", mesaj);
        return sonuc;
    }

    /// <summary>EMukellefSorgulamaV2 gövdesi; sorgulanan numara <c>json.Vergi_TCKimlik</c> alanında gider.</summary>
    public static string EMukellefGovdesi(MikroApiOptions opts, string vknTckn, DateTime? trGun = null) =>
        JsonSerializer.Serialize(new
        {
            data = new
            {
                ApiKey = opts.ApiKey,
                FirmaKodu = opts.FirmaKodu,
                CalismaYili = opts.CalismaYili,
                KullaniciKodu = opts.KullaniciKodu,
                Sifre = GunlukSifreHash(opts.Sifre, trGun),
                json = new { Vergi_TCKimlik = vknTckn },
            },
        }, JsonSecenekleri);

    /// <summary>
    /// EMukellefSorgulamaV2 yanıtını ayrıştırır: e-fatura/e-arşiv/e-irsaliye/kamu bayrakları ve etiket listeleri.
    /// </summary>
    public static MikroMukellefSonuc MukellefAyristir(string ham)
    {
        // Unlike the PDF and XML parsers, a missing or null Data is an Error here, not NotFound,
        // and so is an empty Data array; on an error flag the raw ErrorMessage is passed as a
        // second argument next to the generic text.
        try
        {
            using var doc = JsonDocument.Parse(ham);
            if (!doc.RootElement.TryGetProperty("result", out var result)
                || result.ValueKind != JsonValueKind.Array || result.GetArrayLength() == 0)
                return MikroMukellefSonuc.Hata("Mikro API beklenmedik bir yanıt döndürdü.");
            var ilk = result[0];
            if (ilk.TryGetProperty("IsError", out var isError) && isError.ValueKind == JsonValueKind.True)
            {
                var hata = ilk.TryGetProperty("ErrorMessage", out var em) ? em.GetString() : null;
                return MikroMukellefSonuc.Hata("Mükellef bilgisi Mikro'dan alınamadı.", hata);
            }
            if (!ilk.TryGetProperty("Data", out var data) || data.ValueKind == JsonValueKind.Null)
                return MikroMukellefSonuc.Hata("Mikro API mükellef verisi döndürmedi.");
            var kayit = data.ValueKind switch
            {
                JsonValueKind.Object => data,
                JsonValueKind.Array when data.GetArrayLength() > 0 => data[0],
                _ => default,
            };
            if (kayit.ValueKind != JsonValueKind.Object)
                return MikroMukellefSonuc.Hata("Mikro API mükellef verisi döndürmedi.");

            // Four flags and two alias lists come from the same record; an absent flag reads as
            // false and an absent list as empty.
            return MikroMukellefSonuc.Tamam(new MikroMukellefBilgisi(
                Bayrak(kayit, "EFatura"),
                Bayrak(kayit, "EArsiv"),
                Bayrak(kayit, "EIrsaliye"),
                Bayrak(kayit, "EKamuKurumu"),
                Etiketler(kayit, "EFaturaAlias"),
                Etiketler(kayit, "EIrsaliyeAlias")));
        }
        catch (JsonException)
        {
            return MikroMukellefSonuc.Hata("Mikro API yanıtı çözümlenemedi.");
        }
    }

    /// <summary>
    /// Lenient boolean read: JSON true or false as is, an integer is true when non-zero, a string
    /// only when bool.TryParse accepts it. So 1 and "True" are true, while "1", 1.5 and null are
    /// false.
    /// </summary>
    private static bool Bayrak(JsonElement kayit, string ad)
    {
        if (!kayit.TryGetProperty(ad, out var deger)) return false;
        return deger.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => deger.TryGetInt32(out var sayi) && sayi != 0,
            JsonValueKind.String => bool.TryParse(deger.GetString(), out var metin) && metin,
            _ => false,
        };
    }

    /// <summary>Etiket dizisi: nesnelerden aynı adlı alan çekilir ya da çıplak metin alınır.</summary>
    private static IReadOnlyList<string> Etiketler(JsonElement kayit, string ad)
    {
        // Each element is a bare string or an object holding a property named like the array, such
        // as EFaturaAlias entries with an EFaturaAlias field. Values are trimmed, and repeats
        // differing only in case keep the first spelling and position: ["a", " A "] yields ["a"].
        if (!kayit.TryGetProperty(ad, out var dizi) || dizi.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sonuc = new List<string>();
        foreach (var eleman in dizi.EnumerateArray())
        {
            string? deger = eleman.ValueKind switch
            {
                JsonValueKind.Object when eleman.TryGetProperty(ad, out var alan) => alan.GetString(),
                JsonValueKind.String => eleman.GetString(),
                _ => null,
            };
            if (deger is not { Length: > 0 }) continue;
            var temiz = deger.Trim();
            if (gorulen.Add(temiz)) sonuc.Add(temiz); // büyük-küçük harf duyarsız tekilleştirme
        }
        return sonuc;
    }

    // === Belge XML'i (EBelgeXMLV2) ===

    public async Task<MikroXmlSonuc> BelgeXmlAsync(
        string uuid, MikroBelgeYonu yon, MikroGelenBelgeTuru tur, CancellationToken ct = default)
    {
        // Lookup order matches the PDF methods: memory, then the gzip file, then the API, and an
        // empty cached array or an unreadable file falls through to the next layer. Bytes from
        // memory or disk are decoded directly by XmlBaytaGore, while API bytes first pass
        // EBelgeXmlAyristir's check that the text starts with '<'.
        var f = FirmaAyari();
        var opts = f.Ayar;
        if (!f.Kullanilabilir)
            return MikroXmlSonuc.Yapilandirilmamis(f.Mesaj);
        if (string.IsNullOrWhiteSpace(uuid))
            return MikroXmlSonuc.Bulunamadi("Belgenin ETTN'i yok.");

        var cacheAnahtar = "mikro-belge-xml:" + uuid.ToLowerInvariant();
        if (_cache.TryGetValue(cacheAnahtar, out byte[]? onbellek) && onbellek is { Length: > 0 })
            return XmlBaytaGore(onbellek);

        var diskYolu = XmlDiskYolu(opts, uuid);
        if (diskYolu is not null && File.Exists(diskYolu))
        {
            var disk = await XmlDisktenOkuAsync(diskYolu, ct);
            if (disk is { Length: > 0 })
            {
                _cache.Set(cacheAnahtar, disk, OnbellekSuresi);
                return XmlBaytaGore(disk);
            }
        }

        string ham;
        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            // Fixed XmlTimeoutSaniye instead of the configured timeout.
            client.Timeout = TimeSpan.FromSeconds(XmlTimeoutSaniye);
            var url = opts.BaseUrl.TrimEnd('/') + "/API/APIMethods/EBelgeXMLV2";
            using var icerik = new StringContent(
                MikroApiClient.EBelgeXmlGovdesi(opts, uuid, tur, yon), Encoding.UTF8, "application/json");
            using var yanit = await client.PostAsync(url, icerik, ct);
            if (!yanit.IsSuccessStatusCode)
                return MikroXmlSonuc.Hata($"Mikro API yanıt vermedi (HTTP {(int)yanit.StatusCode}).");
            ham = await yanit.Content.ReadAsStringAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Mikro belge XML'ine ulaşılamadı — uuid {Uuid}", uuid);
            return MikroXmlSonuc.Hata("Mikro API'ye ulaşılamadı.");
        }

        var sonuc = MikroApiClient.EBelgeXmlAyristir(ham);
        // Only non-empty successful bytes are stored, in memory and as a compressed file.
        if (sonuc.Basarili && sonuc.Bayt is { Length: > 0 } bayt)
        {
            _cache.Set(cacheAnahtar, bayt, OnbellekSuresi);
            await XmlDiskeYazAsync(diskYolu, bayt, ct);
        }
        return sonuc;
    }

    /// <summary>
    /// Decodes bytes as UTF-8 and strips a leading byte-order-mark character, the same text form
    /// EBelgeXmlAyristir returns, so cached and freshly fetched results look alike.
    /// </summary>
    private static MikroXmlSonuc XmlBaytaGore(byte[] bayt) =>
        MikroXmlSonuc.Tamam(bayt, Encoding.UTF8.GetString(bayt).TrimStart('\uFEFF'));

    /// <summary>
    /// XML önbellek yolu: <c>{OnbellekKlasoru}/&lt;ilk 2 karakter&gt;/&lt;uuid&gt;.xml.gz</c>.
    /// Klasör ayarlanmamışsa ya da uuid geçerli bir GUID değilse <c>null</c>.
    /// </summary>
    public static string? XmlDiskYolu(MikroApiOptions opts, string uuid)
    {
        // Same GUID normalization and two-character folder as DiskYolu with a .xml.gz suffix, so
        // the PDF and the XML of one uuid sit side by side.
        if (string.IsNullOrWhiteSpace(opts.OnbellekKlasoru)) return null;
        if (!Guid.TryParse(uuid, out var guid)) return null;
        var ad = guid.ToString("D").ToLowerInvariant();
        return Path.Combine(opts.OnbellekKlasoru, ad.Substring(0, 2), ad + ".xml.gz");
    }

    /// <summary>
    /// Decompresses the whole file into memory. An empty result is deleted and reported as absent;
    /// IO, permission and corrupt-gzip errors are logged, deletion of the file is attempted with a
    /// failure of that only logged, and null sends the caller to the API. Caller cancellation
    /// propagates.
    /// </summary>
    private async Task<byte[]?> XmlDisktenOkuAsync(string yol, CancellationToken ct)
    {
        try
        {
            byte[] bayt;
            await using (var dosya = File.OpenRead(yol))
            await using (var gz = new GZipStream(dosya, CompressionMode.Decompress))
            using (var bellek = new MemoryStream())
            {
                await gz.CopyToAsync(bellek, ct);
                bayt = bellek.ToArray();
            }
            if (bayt.Length != 0)
                return bayt;
            _logger.LogWarning("Boş XML önbellek dosyası siliniyor: {Yol}", yol);
            File.Delete(yol);
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _logger.LogWarning(ex, "XML önbelleği okunamadı, Mikro'ya gidiliyor: {Yol}", yol);
            try
            {
                File.Delete(yol);
            }
            catch (Exception silmeHatasi) when (silmeHatasi is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(silmeHatasi, "Bozuk XML önbelleği silinemedi: {Yol}", yol);
            }
            return null;
        }
    }

    /// <summary>
    /// Compresses into a .tmp sibling and moves it over the target only after the gzip stream is
    /// disposed, which writes the final compressed block; moving earlier would leave a truncated
    /// archive that later reads reject as invalid data. IO and permission errors are only logged.
    /// </summary>
    private async Task XmlDiskeYazAsync(string? yol, byte[] bayt, CancellationToken ct)
    {
        if (yol is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(yol)!);
            var gecici = yol + ".tmp";
            await using (var dosya = File.Create(gecici))
            await using (var gz = new GZipStream(dosya, CompressionLevel.Optimal))
            {
                await gz.WriteAsync(bayt, ct);
            }
            File.Move(gecici, yol, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "XML önbelleğine yazılamadı: {Yol}", yol);
        }
    }

    /// <summary>EBelgeXMLV2 yanıtındaki <c>BelgeXML</c> Base64 alanını çözer.</summary>
    public static MikroXmlSonuc EBelgeXmlAyristir(string ham)
    {
        // An error with the not-found stem is NotFound, any other a generic Error; missing Data,
        // record or BelgeXML is NotFound. After the byte-order mark and whitespace the decoded
        // text must start with '<'; the returned bytes are the decoded ones unchanged, while the
        // text has only the mark removed.
        try
        {
            using var doc = JsonDocument.Parse(ham);
            if (!doc.RootElement.TryGetProperty("result", out var result)
                || result.ValueKind != JsonValueKind.Array || result.GetArrayLength() == 0)
                return MikroXmlSonuc.Hata("Mikro API beklenmedik bir yanıt döndürdü.");
            var ilk = result[0];
            if (ilk.TryGetProperty("IsError", out var isError) && isError.ValueKind == JsonValueKind.True)
            {
                var hata = ilk.TryGetProperty("ErrorMessage", out var em) ? em.GetString() : null;
                return hata?.Contains("bulunamad", StringComparison.OrdinalIgnoreCase) == true
                    ? MikroXmlSonuc.Bulunamadi("Belge Mikro'da bulunamadı.")
                    : MikroXmlSonuc.Hata("Belge XML'i Mikro'dan alınamadı.");
            }
            if (!ilk.TryGetProperty("Data", out var data) || data.ValueKind == JsonValueKind.Null)
                return MikroXmlSonuc.Bulunamadi("Belge Mikro'da bulunamadı.");
            var kayit = data.ValueKind switch
            {
                JsonValueKind.Object => data,
                JsonValueKind.Array when data.GetArrayLength() > 0 => data[0],
                _ => default,
            };
            if (kayit.ValueKind != JsonValueKind.Object || !kayit.TryGetProperty("BelgeXML", out var base64))
                return MikroXmlSonuc.Bulunamadi("Belge Mikro'da bulunamadı.");
            var metin = base64.GetString();
            if (metin is not { Length: > 0 })
                return MikroXmlSonuc.Bulunamadi("Belge Mikro'da bulunamadı.");
            var bayt = Convert.FromBase64String(metin);
            var xml = Encoding.UTF8.GetString(bayt).TrimStart('\uFEFF');
            if (!xml.TrimStart().StartsWith('<'))
                return MikroXmlSonuc.Hata("Mikro API geçerli bir XML döndürmedi.");
            return MikroXmlSonuc.Tamam(bayt, xml);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return MikroXmlSonuc.Hata("Mikro API yanıtı çözümlenemedi.");
        }
    }

    /// <summary>Metin alanını kırpılmış olarak döndürür; alan yoksa, metin değilse ya da boşsa <c>null</c>.</summary>
    internal static string? KirpilmisMetin(JsonElement eleman, string ad)
    {
        // Used by the sent-note parser; a whitespace-only value becomes null, so a record whose
        // guid is blank is dropped.
        if (!eleman.TryGetProperty(ad, out var deger) || deger.ValueKind != JsonValueKind.String)
            return null;
        var metin = deger.GetString();
        return string.IsNullOrWhiteSpace(metin) ? null : metin.Trim();
    }
}
