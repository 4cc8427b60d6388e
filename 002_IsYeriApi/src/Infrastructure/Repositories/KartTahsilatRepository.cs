/*
 * Reads card and other collection receipts from the accounting movement table and turns them into
 * daily lists, period totals, per-receipt views and paged customer lists; it also reads and writes
 * the per-bank POS commission table. Each public method opens its own connection and runs its
 * commands one after another on it, and every private loader disposes its reader before returning
 * so the next command can run. Movement rows from HamSatirlarAsync, rates from OranlariYukleAsync
 * and bank names from BankaAdlariYukleAsync meet in Hesapla or in the receipt projection, where
 * Taksit picks the installment count, OranBul the rate and AdCoz the display name. The customer
 * list filters instead by the account set in MusteriCariKumesiSql.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Musteri;
using IsYeriApi.Contracts.Raporlar;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.Text.RegularExpressions;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// The only field is the connection factory; the rate and bank-name tables are reloaded from the
/// database on every call, so rates saved by KaydetOranlarAsync show up on the next read with no
/// cache to clear.
/// </summary>
public class KartTahsilatRepository : IKartTahsilatRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    public KartTahsilatRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Açıklamadaki KK taksit sayısı: "KK" ardından isteğe bağlı boşluk ve baştaki sıfırlar,
    /// sonra 1-2 haneli sayı ("KK6", "KK 06", "KK12"). Eşleşme yoksa 1 taksit; 12'nin üstü 12'ye kırpılır.
    /// </summary>
    private static readonly Regex KkRegex = new(@"KK\s*0*(\d{1,2})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Indexed by month number 1–12; the empty entry at index 0 lets DateOnly.Month be used
    /// directly, e.g. month 3 gives "Mart".
    /// </summary>
    private static readonly string[] AyAdlari =
        { "", "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık" };

    /// <summary>Vade (yyyyMMdd int) varsa vade, yoksa belge tarihi.</summary>
    private const string VadeIfadesi =
        "COALESCE(TRY_CONVERT(datetime, CONVERT(varchar(8), NULLIF(h.cha_vade, 0))), h.cha_tarihi)";

    private const string MusteriTahsilatFiltreSql = @"
            h.cha_evrak_tip = 1 AND h.cha_cinsi = @cinsi AND h.cha_iptal = 0
            AND ISNULL(h.cha_kasa_hizkod, N'') <> N'---'";

    private const string MusteriCariKumesiSql = @"
        SELECT mck.cari_kod
        FROM dbo.CARI_HESAPLAR mck
        CROSS JOIN (
            SELECT TOP 1
                   LTRIM(RTRIM(ISNULL(kc.cari_vdaire_no, N''))) AS vno,
                   kc.cari_kod                                  AS bagli_kod,
                   LTRIM(RTRIM(ISNULL(k.srmrk_kodu, N'')))      AS srmrk
            FROM dbo.APP_KULLANICILAR k
            INNER JOIN dbo.CARI_HESAPLAR kc ON kc.cari_kod = k.cari_kod
            WHERE k.id = @kullaniciId
              AND k.aktif = 1
              AND k.rol = N'musteri'
              AND k.cari_kod IS NOT NULL
              AND kc.cari_iptal = 0
              AND kc.cari_hidden = 0
        ) mkb
        WHERE mck.cari_iptal = 0
          AND mck.cari_hidden = 0
          AND (
                -- (A) GR HESABI: yalnız bağlı cari. Vergi no ve ek-vergi-no dalları BİLİNÇLİ
                --     olarak kapalı — GR carilerinin hepsi aynı firmanın (ORNEK TİCARET) kopyası ve
                --     aynı vergi numarasını taşıyor; dal açık kalsaydı küme tüm GR'yi kapsardı.
                (mkb.srmrk <> N'' AND mck.cari_kod = mkb.bagli_kod)

                -- (B) NORMAL HESAP: GR carileri DIŞLANIR (kural değişmedi) + mevcut üç dal.
             OR (
                  mkb.srmrk = N''
                  AND mck.cari_kod NOT LIKE '120.20.0001%'
                  AND (
                        mck.cari_kod = mkb.bagli_kod
                     OR (
                          mkb.vno <> N''
                          AND REPLACE(mkb.vno, LEFT(mkb.vno, 1), N'') <> N''
                          AND LTRIM(RTRIM(ISNULL(mck.cari_vdaire_no, N''))) = mkb.vno
                        )
                     OR EXISTS (
                          SELECT 1
                          FROM dbo.APP_KULLANICI_VERGI_NOLARI mkv
                          CROSS APPLY (
                              SELECT LTRIM(RTRIM(ISNULL(mkv.vergi_no, N''))) AS vno
                          ) mkn
                          WHERE mkv.kullanici_id = @kullaniciId
                            AND mkv.aktif = 1
                            AND mkn.vno <> N''
                            AND REPLACE(mkn.vno, LEFT(mkn.vno, 1), N'') <> N''
                            AND LTRIM(RTRIM(ISNULL(mck.cari_vdaire_no, N''))) = mkn.vno
                        )
                  )
                )

                -- (C) SONRADAN EKLENEN GR MERKEZLERİ — hesaba AÇIKÇA bağlanmış (cari, merkez)
                --     çiftlerinin carileri. Kendi cari hesabı olan bir müşteri aynı zamanda GR
                --     kovasından da alışveriş yapıyorsa ikinci bir kullanıcı adı vermek yerine
                --     mevcut hesabına merkez eklenir.
                --
                -- ⚠ KOL (A) VE (B)'NİN DIŞINDA, ÜST SEVİYEDE — üçü de bağımsız:
                --   • (B)'nin içine konsaydı ölü kalırdı: (B) hem `mkb.srmrk = N''` ile GR'ye
                --     bağlı hesapları dışlıyor hem `NOT LIKE '120.20.0001%'` ile GR carisini
                --     zaten kesiyor.
                --   • (A)'nın içine konsaydı yalnız GR'ye bağlı hesaplarda çalışırdı; oysa asıl
                --     kullanım NORMAL cariye bağlı hesaba merkez eklemek.
                --
                -- ⚠ AYRI BİR SELECT'İ BİRLEŞTİREREK YAZILMAZ (küme birleştirme operatörü):
                --   bu sorgunun fail-closed kilidi dış CROSS JOIN'dir (mkb boşsa TÜM sonuç
                --   sıfır satır). Birleştirilen bir dal o şemsiyenin DIŞINA çıkar ve hesap
                --   pasifken bile cari döndürürdü. Kural testle kilitli: sabitin METNİ
                --   aranıyor (MusteriEndpointsIntegrationTests) — bu yüzden buradaki bir
                --   YORUM bile o operatörün adını harfiyle içeremez.
                --
                -- SM eşleşmesi BURADA ARANMAZ ve aranmamalı: bu parça yalnız HANGİ CARİLER
                -- sorusunu cevaplıyor (tek kolon sözleşmesi). Satırları merkeze indiren şey
                -- MusteriSrmrkSuzgeci'dir ve o, kümeyi gömen her sorguya ayrıca ekleniyor.
             OR EXISTS (
                  SELECT 1
                  FROM dbo.APP_KULLANICI_GR_MERKEZLERI mkg
                  WHERE mkg.kullanici_id = @kullaniciId
                    AND mkg.cari_kod = mck.cari_kod
                    AND LTRIM(RTRIM(ISNULL(mkg.srmrk_kodu, N''))) <> N''
                )
          )";

    /// <summary>
    /// One movement line as read by HamSatirlarAsync. Kod carries the cash/bank code
    /// (cha_kasa_hizkod) and is the key into the rate and bank-name dictionaries; VadeTarih is the
    /// due date, with the document date as fallback.
    /// </summary>
    private sealed record HamSatir(
        string Seri,
        int Sira,
        DateTime Tarih,
        DateTime VadeTarih,
        string CariKod,
        string CariUnvan,
        string Kod,
        decimal Brut,
        string? Aciklama,
        string? SrmrkKodu,
        string? SrmrkIsim);

    /// <summary>
    /// One row of APP_POS_KOMISYON. Oranlar[i] holds column oran{i+1}, the rate for i+1
    /// installments, and a null entry means no rate was entered for that count.
    /// </summary>
    private sealed class OranSatiri
    {
        public int Sira;
        public string Ad = "";
        public decimal?[] Oranlar = new decimal?[9];
    }

    /// <summary>
    /// Günlük kart tahsilat listesi. Açıklamadaki KK taksit sayısına göre komisyon tablosundan
    /// ilgili taksit oranı okunur ve komisyon düşülür; oran bulunamazsa komisyon 0 kabul edilir
    /// ve banka "oran eksik" olarak işaretlenir.
    /// </summary>
    public async Task<KartTahsilatGunDto> GetGunlukAsync(DateOnly islemGunu, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // The day is a half-open range from midnight to the next midnight, so a due date falling
        // exactly at the next midnight counts for the next day.
        var bas = islemGunu.ToDateTime(TimeOnly.MinValue);
        var bit = islemGunu.AddDays(1).ToDateTime(TimeOnly.MinValue);

        // A null bank code means all banks. Rows, rates and bank names come from three separate
        // commands on this one connection, which works because each helper disposes its reader
        // before returning.
        var satirlar = await HamSatirlarAsync(conn, bas, bit, null, ct);
        var oranlar = await OranlariYukleAsync(conn, ct);
        var (muh, kod) = await BankaAdlariYukleAsync(conn, ct);
        // Commission is computed and rounded per line and then summed per bank; the top-level
        // totals are sums of the bank rows, so they match the bank list exactly.
        var (bankalar, brut, komisyon, net) = Hesapla(satirlar, oranlar, muh, kod);

        // YatisTarihi is just the processing day plus one calendar day; weekends and holidays are
        // not taken into account.
        return new KartTahsilatGunDto
        {
            IslemTarihi = islemGunu.ToString("yyyy-MM-dd"),
            YatisTarihi = islemGunu.AddDays(1).ToString("yyyy-MM-dd"),
            Bankalar = bankalar,
            BrutToplam = brut,
            KomisyonToplam = komisyon,
            NetToplam = net
        };
    }

    /// <summary>
    /// Banka bazlı toplamlar. tip ay|yil; verilen tarihi içeren dönem toplanır.
    /// </summary>
    public async Task<KartTahsilatOzetDto> GetOzetAsync(string tip, DateOnly icindekiTarih, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        DateOnly bas, bitDahil;
        string donem;
        // Any value other than "yil" (case-insensitive), including null or unknown text, takes the
        // month branch, and tip is rewritten to the normalized "yil" or "ay" that goes back in the
        // DTO.
        if (string.Equals(tip, "yil", StringComparison.OrdinalIgnoreCase))
        {
            bas = new DateOnly(icindekiTarih.Year, 1, 1);
            bitDahil = new DateOnly(icindekiTarih.Year, 12, 31);
            donem = icindekiTarih.Year.ToString();
            tip = "yil";
        }
        else
        {
            bas = new DateOnly(icindekiTarih.Year, icindekiTarih.Month, 1);
            // The last day of the month is the first of the next month minus one day, e.g. month 2
            // of a leap year ends on day 29.
            bitDahil = bas.AddMonths(1).AddDays(-1);
            // Turkish month name from AyAdlari followed by the year, e.g. month 3 gives "Mart" and
            // the year.
            donem = $"{AyAdlari[icindekiTarih.Month]} {icindekiTarih.Year}";
            tip = "ay";
        }

        // The inclusive end day becomes an exclusive bound by adding one day, to fit the half-open
        // comparison in HamSatirlarAsync.
        var satirlar = await HamSatirlarAsync(conn,
            bas.ToDateTime(TimeOnly.MinValue),
            bitDahil.AddDays(1).ToDateTime(TimeOnly.MinValue), null, ct);
        var oranlar = await OranlariYukleAsync(conn, ct);
        var (muh, kod) = await BankaAdlariYukleAsync(conn, ct);
        var (bankalar, brut, komisyon, net) = Hesapla(satirlar, oranlar, muh, kod);

        return new KartTahsilatOzetDto
        {
            Tip = tip,
            DonemBaslik = donem,
            Baslangic = bas.ToString("yyyy-MM-dd"),
            Bitis = bitDahil.ToString("yyyy-MM-dd"),
            Bankalar = bankalar,
            BrutToplam = brut,
            KomisyonToplam = komisyon,
            NetToplam = net
        };
    }

    /// <summary>
    /// Kart makbuzları — günlük/özet ekranıyla aynı HamSatirlarAsync + aynı OranBul ile hesaplanır,
    /// böylece makbuz toplamları ekrandaki brüt/net toplamlarıyla birebir eşit kalır.
    /// </summary>
    public async Task<IReadOnlyList<KartMakbuzDto>> GetMakbuzlarAsync(
        DateOnly baslangic, DateOnly bitisDahil, string? bankaKod, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        var bas = baslangic.ToDateTime(TimeOnly.MinValue);
        var bit = bitisDahil.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // A blank or whitespace bank code becomes null, which the SQL treats as no bank filter;
        // otherwise the trimmed code must equal cha_kasa_hizkod exactly.
        var banka = string.IsNullOrWhiteSpace(bankaKod) ? null : bankaKod.Trim();

        var satirlar = await HamSatirlarAsync(conn, bas, bit, banka, ct);
        var oranlar = await OranlariYukleAsync(conn, ct);
        var (muh, kod) = await BankaAdlariYukleAsync(conn, ct);

        // Lines are grouped into receipts by (Seri, Sira) alone, and header fields such as date,
        // cari and centre come from the first line of each group. Receipts are then sorted by
        // their yyyy-MM-dd date text, which sorts in date order, and then by Sira descending.
        return satirlar
            .GroupBy(s => (s.Seri, s.Sira))
            .Select(g =>
            {
                var first = g.First();
                var satirlar = g.Select(s =>
                {
                    // Exact-code lookup; a bank missing from the commission table gives null,
                    // which both OranBul and AdCoz accept.
                    var oran = oranlar.GetValueOrDefault(s.Kod);
                    // Each line takes its own installment count from its own description, so one
                    // receipt can mix rates.
                    var taksit = Taksit(s.Aciklama);
                    // Same rate lookup as Hesapla; a missing bank or no usable rate gives null,
                    // which is used as rate 0 and sets OranEksik.
                    var o = OranBul(oran?.Oranlar, taksit);
                    var oran1 = o ?? 0;
                    // Rounded per line to two decimals, midpoints away from zero: 10.50 at rate 1
                    // gives 0.105, which becomes 0.11. Receipt totals add these rounded values, as
                    // Hesapla does per bank.
                    var komisyon = Math.Round(s.Brut * oran1 / 100m, 2, MidpointRounding.AwayFromZero);
                    return new KartMakbuzSatirDto
                    {
                        BankaKod = s.Kod,
                        BankaAd = AdCoz(s.Kod, oran, muh, kod),
                        Tanimli = oranlar.ContainsKey(s.Kod),
                        OranEksik = !o.HasValue,
                        Taksit = taksit,
                        Oran = oran1,
                        Brut = s.Brut,
                        Komisyon = komisyon,
                        Net = s.Brut - komisyon,
                        Aciklama = s.Aciklama
                    };
                }).ToList();
                // Receipt totals add the line values, and each line's Net is Brut minus Komisyon,
                // so the same holds for every receipt.
                return new KartMakbuzDto
                {
                    Seri = first.Seri,
                    Sira = first.Sira,
                    Tarih = first.VadeTarih.ToString("yyyy-MM-dd"),
                    CariKod = first.CariKod,
                    CariUnvan = first.CariUnvan,
                    SrmrkKodu = first.SrmrkKodu,
                    SrmrkIsim = first.SrmrkIsim,
                    Satirlar = satirlar,
                    Brut = satirlar.Sum(x => x.Brut), Komisyon = satirlar.Sum(x => x.Komisyon), Net = satirlar.Sum(x => x.Net)
                };
            })
            .OrderByDescending(m => m.Tarih).ThenByDescending(m => m.Sira)
            .ToList();
    }

    /// <summary>
    /// Verilen günde geçilen kart tahsilatları. tumunuGor değilse yalnız virgülle ayrılmış
    /// satıcı kodlarına ait satırlar döner; satıcı listesi boşsa boş yanıt.
    /// </summary>
    public async Task<GecilenKartlarYanitDto> GetGecilenKartlarAsync(
        DateOnly gun, bool tumunuGor, string? saticiCsv, CancellationToken ct = default)
    {
        var gunMetni = gun.ToString("yyyy-MM-dd");
        // Without the see-all flag and with no seller list nothing may be shown, so an answer with
        // only the day is returned before any connection is opened.
        if (!tumunuGor && string.IsNullOrWhiteSpace(saticiCsv))
            return new GecilenKartlarYanitDto { Gun = gunMetni };

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        var bas = gun.ToDateTime(TimeOnly.MinValue);
        var bit = gun.AddDays(1).ToDateTime(TimeOnly.MinValue);
        // Bank names are loaded first; that reader is closed before the main query runs on the
        // same connection.
        var (muh, kod) = await BankaAdlariYukleAsync(conn, ct);

        // Seller codes are split from the comma list inside SQL and compared under Turkish_CI_AI,
        // so case and accents are ignored, and blank items from stray commas are skipped. With
        // @tumu = 1 the seller test is bypassed. The OUTER APPLY links a receipt to a payment
        // record only when mikro_makbuz_no converts to an int equal to the receipt number;
        // otherwise order_id stays NULL.
        using var cmd = new SqlCommand($@"
            SELECT
                h.cha_Guid                      AS guid,
                ISNULL(h.cha_evrakno_seri, N'') AS seri,
                h.cha_evrakno_sira              AS sira,
                {VadeIfadesi}                       AS vade,
                h.cha_create_date               AS olusturma,
                h.cha_kod                       AS cari_kod,
                ISNULL(c.cari_unvan1, N'')      AS cari_unvan,
                ISNULL(h.cha_srmrkkodu, N'')    AS srmrk_kodu,
                som.som_isim                    AS srmrk_isim,
                ISNULL(h.cha_satici_kodu, N'')  AS satici,
                ISNULL(h.cha_kasa_hizkod, N'')  AS kasa,
                h.cha_meblag                    AS meblag,
                h.cha_aciklama                  AS aciklama,
                oa.order_id                     AS order_id
            FROM dbo.CARI_HESAP_HAREKETLERI h
            LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = h.cha_kod
            LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som ON som.som_kod = h.cha_srmrkkodu AND som.som_iptal = 0
            -- App'ten geçilen (seri='TS') makbuzu kaynak POS işlemine bağla → detay/iptal/iade.
            -- OUTER APPLY + TOP 1: (seri,no) tekil olsa da satır çoğalmasına karşı güvenli.
            OUTER APPLY (
                SELECT TOP 1 o.order_id
                FROM dbo.ODEME_ISLEMLERI o
                WHERE o.mikro_aktarildi = 1
                  AND o.mikro_makbuz_seri = h.cha_evrakno_seri
                  AND TRY_CONVERT(int, o.mikro_makbuz_no) = h.cha_evrakno_sira
            ) oa
            WHERE h.cha_evrak_tip = 1 AND h.cha_cinsi = 19 AND h.cha_iptal = 0
              AND ISNULL(h.cha_kasa_hizkod, N'') <> N'---'
              AND {VadeIfadesi} >= @bas AND {VadeIfadesi} < @bit
              AND (@tumu = 1 OR h.cha_satici_kodu COLLATE Turkish_CI_AI IN (
                    SELECT LTRIM(RTRIM(s.value)) COLLATE Turkish_CI_AI
                    FROM STRING_SPLIT(@satici, ',') s WHERE LTRIM(RTRIM(s.value)) <> N''))
            ORDER BY h.cha_create_date DESC, h.cha_evrakno_sira DESC", conn);
        cmd.Parameters.AddWithValue("@bas", bas);
        cmd.Parameters.AddWithValue("@bit", bit);
        cmd.Parameters.AddWithValue("@tumu", tumunuGor ? 1 : 0);
        // A null list goes as DBNull. Because of the early return above, saticiCsv can only be
        // null when tumunuGor is true, so the seller test is never reached with it.
        cmd.Parameters.AddWithValue("@satici", (object?)saticiCsv ?? DBNull.Value);

        var kartlar = new List<GecilenKartDto>();
        decimal toplamTutar = 0;
        using (var reader = await cmd.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                var seri = reader["seri"]?.ToString() ?? "";
                var kasa = reader["kasa"]?.ToString() ?? "";
                // A null amount counts as zero both in the row and in the running total.
                var tutar = reader.GetDecimalOrZero("meblag");
                var aciklama = reader["aciklama"] == DBNull.Value ? null : reader["aciklama"]?.ToString();
                // vade cannot be NULL here: the WHERE clause compares it with @bas and @bit, and a
                // NULL comparison would have dropped the row.
                var vade = Convert.ToDateTime(reader["vade"]);
                // The creation time may be missing; Zaman is then left null.
                DateTime? olusturma = reader["olusturma"] != DBNull.Value
                    ? Convert.ToDateTime(reader["olusturma"])
                    : null;
                var srmrkKodu = reader["srmrk_kodu"]?.ToString()?.Trim();
                var srmrkIsim = reader["srmrk_isim"]?.ToString()?.Trim();

                // BankaAd is resolved from BANKALAR only (no rate row is passed to AdCoz), so
                // names saved in the commission editor do not show here. AppMakbuzu is set when
                // the series is "TS", in any letter case.
                kartlar.Add(new GecilenKartDto
                {
                    Guid = reader["guid"] == DBNull.Value ? null : reader["guid"].ToString(),
                    Seri = seri,
                    Sira = reader.GetInt32OrZero("sira"),
                    Tarih = vade.ToString("yyyy-MM-dd"),
                    Zaman = olusturma?.ToString("yyyy-MM-ddTHH:mm:ss"),
                    CariKod = reader["cari_kod"]?.ToString() ?? "",
                    CariUnvan = reader["cari_unvan"]?.ToString() ?? "",
                    SrmrkKodu = string.IsNullOrEmpty(srmrkKodu) ? null : srmrkKodu,
                    SrmrkIsim = string.IsNullOrEmpty(srmrkIsim) ? null : srmrkIsim,
                    Plasiyer = reader["satici"]?.ToString() ?? "",
                    BankaKod = kasa,
                    BankaAd = AdCoz(kasa, null, muh, kod),
                    Taksit = Taksit(aciklama),
                    Tutar = tutar,
                    Aciklama = aciklama,
                    AppMakbuzu = string.Equals(seri, "TS", StringComparison.OrdinalIgnoreCase),
                    OrderId = reader["order_id"] == DBNull.Value ? null : reader["order_id"]?.ToString()
                });
                // The total adds the raw amounts of the listed rows; no commission is involved in
                // this view.
                toplamTutar += tutar;
            }
        }

        return new GecilenKartlarYanitDto
        {
            Gun = gunMetni,
            ToplamAdet = kartlar.Count,
            ToplamTutar = toplamTutar,
            Kartlar = kartlar
        };
    }

    /// <summary>
    /// Makbuz verilen satıcı kodlarından birine mi ait. Satıcı listesi boşsa erişim yok.
    /// </summary>
    public async Task<bool> GecilenKartSaticiErisimAsync(
        string cariKod, string? seri, int sira, string? saticiCsv, CancellationToken ct = default)
    {
        // No seller list means no access, decided before any query runs.
        if (string.IsNullOrWhiteSpace(saticiCsv))
            return false;

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand(@"
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM dbo.CARI_HESAP_HAREKETLERI h
                WHERE h.cha_evrak_tip = 1 AND h.cha_cinsi = 19 AND h.cha_iptal = 0
                  AND h.cha_kod = @cariKod
                  AND ISNULL(h.cha_evrakno_seri, N'') = @seri
                  AND h.cha_evrakno_sira = @sira
                  AND h.cha_satici_kodu COLLATE Turkish_CI_AI IN (
                        SELECT LTRIM(RTRIM(s.value)) COLLATE Turkish_CI_AI
                        FROM STRING_SPLIT(@satici, ',') s WHERE LTRIM(RTRIM(s.value)) <> N'')
            ) THEN 1 ELSE 0 END", conn);
        cmd.Parameters.AddWithValue("@cariKod", cariKod);
        // A null series is sent as an empty string, which matches the ISNULL applied to the
        // column.
        cmd.Parameters.AddWithValue("@seri", seri ?? "");
        cmd.Parameters.AddWithValue("@sira", sira);
        cmd.Parameters.AddWithValue("@satici", saticiCsv);

        var sonuc = await cmd.ExecuteScalarAsync(ct);
        // The CASE yields 0 or 1; the null and DBNull checks only guard the conversion.
        return sonuc is not null && sonuc != DBNull.Value && Convert.ToInt32(sonuc) == 1;
    }

    public async Task<IReadOnlyList<KomisyonOraniDto>> GetOranlarAsync(CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        var oranlar = await OranlariYukleAsync(conn, ct);
        var (muh, kod) = await BankaAdlariYukleAsync(conn, ct);

        // Only banks present in the commission table are listed. Each name comes from EditorAdi,
        // which prefers the saved name, and the list is ordered by Sira and then by name ignoring
        // case.
        return oranlar
            .Select(kv => new KomisyonOraniDto
            {
                BankaKod = kv.Key,
                BankaAd = EditorAdi(kv.Key, kv.Value.Ad, muh, kod),
                Oranlar = kv.Value.Oranlar.ToList(),
                Sira = kv.Value.Sira
            })
            .OrderBy(o => o.Sira)
            .ThenBy(o => o.BankaAd, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<IReadOnlyList<KomisyonBankaAdayiDto>> GetBankaAdaylariAsync(CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // Candidates are built from the by-code name map only; the muhasebe map is not needed
        // here.
        var (_, kod) = await BankaAdlariYukleAsync(conn, ct);
        return BankaAdaylari(kod);
    }

    public async Task KaydetOranlarAsync(
        IReadOnlyList<KomisyonOraniDto> oranlar, int? kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // Bank names are read before the transaction begins, because a command run on this
        // connection afterwards would have to be given the transaction.
        var (muh, kodAd) = await BankaAdlariYukleAsync(conn, ct);
        // All rows are saved in one transaction; if any MERGE throws, the commit is never reached
        // and disposing the transaction rolls back every earlier row.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);

        // One timestamp, UTC shifted by three hours, is written to every row saved in this call.
        var now = DateTime.UtcNow.AddHours(3);
        foreach (var k in oranlar)
        {
            // Blank codes are skipped without error; the code is trimmed before it is matched and
            // stored.
            var kod = k.BankaKod?.Trim();
            if (string.IsNullOrWhiteSpace(kod))
                continue;

            // Existing rows are updated and missing ones inserted; table rows whose code is absent
            // from the list are left untouched. When the list holds the same code twice, both run
            // in order and the later one wins.
            using var cmd = new SqlCommand(@"
            MERGE dbo.APP_POS_KOMISYON AS t
            USING (SELECT @kod AS banka_kod) AS s ON t.banka_kod = s.banka_kod
            WHEN MATCHED THEN UPDATE SET
                banka_ad = @ad,
                oran1=@o1, oran2=@o2, oran3=@o3, oran4=@o4, oran5=@o5,
                oran6=@o6, oran7=@o7, oran8=@o8, oran9=@o9,
                sira = @sira, guncelleyen_id = @kul, guncelleme_tarih = @now
            WHEN NOT MATCHED THEN INSERT
                (banka_kod, banka_ad, oran1,oran2,oran3,oran4,oran5,oran6,oran7,oran8,oran9, sira, guncelleyen_id, guncelleme_tarih)
                VALUES (@kod, @ad, @o1,@o2,@o3,@o4,@o5,@o6,@o7,@o8,@o9, @sira, @kul, @now);", conn, tx);
            cmd.Parameters.AddWithValue("@kod", kod);
            // When the incoming name is blank or only repeats the code, KayitAdi falls back to the
            // BANKALAR name and then to the code itself, so banka_ad is never written blank.
            cmd.Parameters.AddWithValue("@ad", KayitAdi(kod, k.BankaAd, muh, kodAd));
            // Exactly nine rate parameters are always bound: a shorter or null list fills the rest
            // with NULL, and entries past the ninth are ignored.
            for (var i = 0; i < 9; i++)
            {
                var liste = k.Oranlar;
                decimal? oran = liste is not null && i < liste.Count ? liste[i] : null;
                cmd.Parameters.AddWithValue($"@o{i + 1}", (object?)oran ?? DBNull.Value);
            }
            cmd.Parameters.AddWithValue("@sira", k.Sira);
            cmd.Parameters.AddWithValue("@kul", (object?)kullaniciId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@now", now);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // Commit happens only after every row has been written.
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Shared loader for all staff card views; bas is inclusive, bit exclusive, and a null banka
    /// means all banks.
    /// </summary>
    private static async Task<List<HamSatir>> HamSatirlarAsync(
        SqlConnection conn, DateTime bas, DateTime bit, string? banka, CancellationToken ct)
    {
        // VadeIfadesi turns cha_vade, an int in yyyyMMdd form, into a datetime; zero becomes NULL
        // through NULLIF and a value that does not convert becomes NULL through TRY_CONVERT, so
        // both fall back to cha_tarihi. The same expression drives the date filter and the ORDER
        // BY, so rows are placed and sorted by the same date.
        using var cmd = new SqlCommand($@"
            SELECT
                ISNULL(h.cha_evrakno_seri, N'') AS seri,
                h.cha_evrakno_sira              AS sira,
                h.cha_tarihi                    AS tarih,
                {VadeIfadesi}                       AS vade,
                h.cha_kod                       AS cari_kod,
                ISNULL(c.cari_unvan1, N'')      AS cari_unvan,
                ISNULL(h.cha_srmrkkodu, N'')    AS srmrk_kodu,
                som.som_isim                    AS srmrk_isim,
                ISNULL(h.cha_kasa_hizkod, N'')  AS kasa,
                h.cha_meblag                    AS meblag,
                h.cha_aciklama                  AS aciklama
            FROM dbo.CARI_HESAP_HAREKETLERI h
            LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = h.cha_kod
            LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som ON som.som_kod = h.cha_srmrkkodu AND som.som_iptal = 0
            WHERE h.cha_evrak_tip = 1 AND h.cha_cinsi = 19 AND h.cha_iptal = 0
              AND ISNULL(h.cha_kasa_hizkod, N'') <> N'---'   -- '---' = SİLİNECEK çöp kayıtları (cari='---'); gerçek tahsilat değil
              AND {VadeIfadesi} >= @bas AND {VadeIfadesi} < @bit
              AND (@banka IS NULL OR h.cha_kasa_hizkod = @banka)
            ORDER BY vade DESC, h.cha_evrakno_sira DESC", conn);
        cmd.Parameters.AddWithValue("@bas", bas);
        cmd.Parameters.AddWithValue("@bit", bit);
        cmd.Parameters.AddWithValue("@banka", (object?)banka ?? DBNull.Value);

        using var reader = await cmd.ExecuteReaderAsync(ct);
        var list = new List<HamSatir>();
        while (await reader.ReadAsync(ct))
        {
            // A blank centre code or name is stored as null rather than as an empty string.
            var srmrkKodu = reader["srmrk_kodu"]?.ToString()?.Trim();
            var srmrkIsim = reader["srmrk_isim"]?.ToString()?.Trim();
            list.Add(new HamSatir(
                reader["seri"]?.ToString() ?? "",
                reader.GetInt32OrZero("sira"),
                Convert.ToDateTime(reader["tarih"]),
                Convert.ToDateTime(reader["vade"]),
                reader["cari_kod"]?.ToString() ?? "",
                reader["cari_unvan"]?.ToString() ?? "",
                reader["kasa"]?.ToString() ?? "",
                reader.GetDecimalOrZero("meblag"),
                reader["aciklama"] == DBNull.Value ? null : reader["aciklama"]?.ToString(),
                string.IsNullOrEmpty(srmrkKodu) ? null : srmrkKodu,
                string.IsNullOrEmpty(srmrkIsim) ? null : srmrkIsim));
        }
        return list;
    }

    /// <summary>
    /// If APP_POS_KOMISYON does not exist, the batch returns before the SELECT, the reader yields
    /// no rows and the map stays empty, so every bank is treated as having no rate.
    /// </summary>
    private static async Task<Dictionary<string, OranSatiri>> OranlariYukleAsync(SqlConnection conn, CancellationToken ct)
    {
        // Ordinal keys: a code must match cha_kasa_hizkod exactly, including case and spaces.
        var map = new Dictionary<string, OranSatiri>(StringComparer.Ordinal);
        using var cmd = new SqlCommand(@"
            IF OBJECT_ID('dbo.APP_POS_KOMISYON', 'U') IS NULL RETURN;
            SELECT banka_kod, banka_ad, oran1,oran2,oran3,oran4,oran5,oran6,oran7,oran8,oran9, sira
            FROM dbo.APP_POS_KOMISYON", conn);

        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var kod = reader["banka_kod"]?.ToString();
            if (string.IsNullOrWhiteSpace(kod))
                continue;

            var satir = new OranSatiri
            {
                Ad = reader["banka_ad"]?.ToString() ?? "",
                Sira = reader.GetInt32OrZero("sira")
            };
            for (var i = 0; i < 9; i++)
            {
                var kolon = $"oran{i + 1}";
                // NULL columns stay null so OranBul can fall back to the rate of a smaller
                // installment count.
                satir.Oranlar[i] = reader[kolon] != DBNull.Value ? Convert.ToDecimal(reader[kolon]) : null;
            }
            // A duplicate banka_kod overwrites the earlier row.
            map[kod] = satir;
        }
        return map;
    }

    /// <summary>
    /// Müşteri hesabının kart (cinsi 19) veya diğer tahsilat makbuzları, makbuz bazında gruplu ve sayfalı.
    /// </summary>
    public async Task<MusteriKartOdemeListeDto> GetMusteriKartlariAsync(
        int kullaniciId, int sayfa, int sayfaBoyut, int cinsi = 19, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // Only kind 19 needs bank names and installment counts; other kinds skip the BANKALAR
        // query and get empty maps.
        var kartMi = cinsi == 19;
        var (muh, kod) = kartMi
            ? await BankaAdlariYukleAsync(conn, ct)
            : (new Dictionary<string, string>(StringComparer.Ordinal), new Dictionary<string, string>(StringComparer.Ordinal));

        // Page numbers start at 1: page 3 with size 20 skips 40 receipts, and a page of 0 or below
        // clamps to offset 0.
        var offset = Math.Max(0, (sayfa - 1) * sayfaBoyut);
        // Rows must fall both in the customer's cari set and in the centre filter from
        // MusteriSrmrkSuzgeci; the set fragment carries @kullaniciId, which is bound below.
        var cariKosulu = $"h.cha_kod IN ({MusteriCariKumesiSql}) "
            + $"AND {MusteriSrmrkSuzgeci.Suzgec("h.cha_kod", "h.cha_srmrkkodu")}";

        // One batch runs two statements: first the count and grand total over grouped receipts,
        // then the requested page. Both use the same filter and the same grouping key (cari,
        // series, number), so ToplamSayi counts the same units as the page rows.
        using var cmd = new SqlCommand($@"
            -- Sayaç da GRUPLU küme üzerinden: satır sayılsaydı başlıktaki toplam ile listenin
            -- satır sayısı tutmaz ve ""daha var mı"" kararı hiç sonlanmazdı.
            SELECT COUNT(1), ISNULL(SUM(g.tutar), 0)
            FROM (
                SELECT SUM(h.cha_meblag) AS tutar
                FROM dbo.CARI_HESAP_HAREKETLERI h
                WHERE {MusteriTahsilatFiltreSql} AND {cariKosulu}
                GROUP BY h.cha_kod, ISNULL(h.cha_evrakno_seri, N''), h.cha_evrakno_sira
            ) g;

            SELECT
                g.seri,
                g.sira,
                g.tarih,
                g.cari_kod,
                g.kasa,
                g.meblag,
                -- Açıklama kalem başına farklı (""30.08.25 … ÇEKİ""); çok kalemli makbuzda
                -- tek bir kalemin açıklamasını makbuzun tamamına atfetmek yanlış olurdu.
                -- İstemci bu yüzden kalem_sayisi > 1 iken açıklamayı GÖSTERMİYOR, ""N kalem""
                -- yazıyor. Alan yine de dolduruluyor: tek kalemli makbuz çoğunluk.
                g.aciklama,
                g.kalem_sayisi,
                oa.order_id                     AS order_id,
                oa.kart_son4                    AS kart_son4
            FROM (
                SELECT
                    ISNULL(h.cha_evrakno_seri, N'') AS seri,
                    h.cha_evrakno_sira              AS sira,
                    h.cha_kod                       AS cari_kod,
                    MIN(h.cha_tarihi)               AS tarih,
                    MIN(ISNULL(h.cha_kasa_hizkod, N'')) AS kasa,
                    SUM(h.cha_meblag)               AS meblag,
                    MIN(h.cha_aciklama)             AS aciklama,
                    COUNT(1)                        AS kalem_sayisi,
                    -- Sıralama anahtarları da gruplanmak ZORUNDA: aynı makbuzun kalemleri
                    -- aynı gün ve aynı sırada olsa bile create_date'leri milisaniye ayrışır.
                    MAX(h.cha_create_date)          AS create_date
                FROM dbo.CARI_HESAP_HAREKETLERI h
                WHERE {MusteriTahsilatFiltreSql} AND {cariKosulu}
                GROUP BY h.cha_kod, ISNULL(h.cha_evrakno_seri, N''), h.cha_evrakno_sira
            ) g
            -- App'ten geçilen makbuzu kaynak POS işlemine bağla (son 4 hane + rozet için).
            OUTER APPLY (
                SELECT TOP 1 o.order_id, o.kart_son4
                FROM dbo.ODEME_ISLEMLERI o
                WHERE o.mikro_aktarildi = 1
                  AND o.mikro_makbuz_seri = g.seri
                  AND TRY_CONVERT(int, o.mikro_makbuz_no) = g.sira
            ) oa
            -- Gün kırılımı YOK. cha_tarihi belge tarihi (yerel); aynı gün içindeki sıra için
            -- cha_create_date ikincil anahtar — ikisi de yoksa sıra numarası son çare.
            ORDER BY g.tarih DESC, g.create_date DESC, g.sira DESC
            OFFSET @offset ROWS FETCH NEXT @fetch ROWS ONLY;", conn);
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
        cmd.Parameters.AddWithValue("@cinsi", cinsi);
        cmd.Parameters.AddWithValue("@offset", offset);
        cmd.Parameters.AddWithValue("@fetch", sayfaBoyut);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        var toplamSayi = 0;
        decimal genelToplam = 0;
        // The first result set has one row even when nothing matches, since COUNT without GROUP BY
        // always returns a row and ISNULL turns the empty SUM into 0.
        if (await reader.ReadAsync(ct))
        {
            toplamSayi = reader.GetInt32(0);
            genelToplam = Convert.ToDecimal(reader.GetValue(1));
        }

        var kayitlar = new List<MusteriKartOdemeDto>();
        // The count set must be read before moving on to the page rows.
        if (await reader.NextResultAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                var seri = reader["seri"]?.ToString() ?? string.Empty;
                var kasa = reader["kasa"]?.ToString() ?? string.Empty;
                var aciklama = reader["aciklama"] == DBNull.Value ? null : reader["aciklama"]?.ToString();
                // For kinds other than 19, BankaAdi is empty and Taksit is fixed at 1. kasa and
                // aciklama are MIN values over the lines, so a multi-line receipt shows the
                // smallest code and the smallest description text.
                kayitlar.Add(new MusteriKartOdemeDto
                {
                    Seri = seri,
                    Sira = reader.GetInt32OrZero("sira"),
                    Tarih = Convert.ToDateTime(reader["tarih"]).ToString("yyyy-MM-dd"),
                    CariKod = reader["cari_kod"]?.ToString() ?? string.Empty,
                    BankaAdi = kartMi ? AdCoz(kasa, null, muh, kod) : string.Empty,
                    Tutar = reader.GetDecimalOrZero("meblag"),
                    Taksit = kartMi ? Taksit(aciklama) : 1,
                    Aciklama = aciklama,
                    KalemSayisi = reader["kalem_sayisi"] == DBNull.Value ? 1 : Convert.ToInt32(reader["kalem_sayisi"]),
                    AppMakbuzu = string.Equals(seri, "TS", StringComparison.OrdinalIgnoreCase),
                    KartSon4 = reader["kart_son4"] == DBNull.Value ? null : reader["kart_son4"]?.ToString()
                });
            }
        }

        return new MusteriKartOdemeListeDto
        {
            ToplamSayi = toplamSayi,
            Sayfa = sayfa,
            SayfaBoyut = sayfaBoyut,
            GenelToplam = genelToplam,
            Kayitlar = kayitlar
        };
    }

    /// <summary>
    /// Banka adları: muh = muhasebe kodu banka koduyla aynı olanlar, kod = banka koduna göre ilk ad.
    /// </summary>
    private static async Task<(Dictionary<string, string> Muh, Dictionary<string, string> Kod)> BankaAdlariYukleAsync(
        SqlConnection conn, CancellationToken ct)
    {
        // Two maps: 'muh' holds names only for rows whose ban_kod equals ban_muh_kod, with the
        // last such row winning; 'kod' keeps the first name returned for each ban_kod.
        var muh = new Dictionary<string, string>(StringComparer.Ordinal);
        var kod = new Dictionary<string, string>(StringComparer.Ordinal);
        using var cmd = new SqlCommand(@"
            SELECT ban_kod, ban_muh_kod, ban_ismi
            FROM dbo.BANKALAR
            WHERE ISNULL(ban_iptal, 0) = 0", conn);

        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var banKod = reader["ban_kod"]?.ToString();
            var muhKod = reader["ban_muh_kod"]?.ToString();
            var isim = reader["ban_ismi"]?.ToString();
            // Rows without a name are left out of both maps.
            if (string.IsNullOrWhiteSpace(isim))
                continue;

            if (!string.IsNullOrWhiteSpace(banKod))
                kod.TryAdd(banKod, isim);
            if (!string.IsNullOrWhiteSpace(muhKod) && banKod == muhKod)
                muh[muhKod] = isim;
        }
        return (muh, kod);
    }

    private (List<KartTahsilatBankaDto> Bankalar, decimal Brut, decimal Komisyon, decimal Net) Hesapla(
        List<HamSatir> satirlar,
        Dictionary<string, OranSatiri> oranlar,
        Dictionary<string, string> muh,
        Dictionary<string, string> kod)
    {
        // Running totals per bank code; GetValueOrDefault gives (0, 0, 0, 0, false) for a new
        // code, so each bank starts from zero.
        var toplamlar = new Dictionary<string, (int Adet, decimal Brut, decimal Komisyon, decimal Net, bool OranEksik)>(StringComparer.Ordinal);
        foreach (var s in satirlar)
        {
            // Each line is handled on its own: rate row by exact code, installment count from its
            // own description.
            var oran = oranlar.GetValueOrDefault(s.Kod);
            var taksit = Taksit(s.Aciklama);
            var o = OranBul(oran?.Oranlar, taksit);
            var oranDeger = o ?? 0;
            var komisyon = Math.Round(s.Brut * oranDeger / 100m, 2, MidpointRounding.AwayFromZero);
            var net = s.Brut - komisyon;
            var t = toplamlar.GetValueOrDefault(s.Kod);
            // OranEksik is sticky: one line without a usable rate marks the whole bank.
            toplamlar[s.Kod] = (t.Adet + 1, t.Brut + s.Brut, t.Komisyon + komisyon, t.Net + net, t.OranEksik || !o.HasValue);
        }

        // Banks with the highest net come first.
        var bankalar = toplamlar
            .Select(kv => new KartTahsilatBankaDto
            {
                BankaKod = kv.Key,
                BankaAd = AdCoz(kv.Key, oranlar.GetValueOrDefault(kv.Key), muh, kod),
                Tanimli = oranlar.ContainsKey(kv.Key),
                OranEksik = kv.Value.OranEksik,
                IslemSayisi = kv.Value.Adet,
                Brut = kv.Value.Brut,
                Komisyon = kv.Value.Komisyon,
                Net = kv.Value.Net
            })
            .OrderByDescending(b => b.Net)
            .ToList();

        return (bankalar, bankalar.Sum(b => b.Brut), bankalar.Sum(b => b.Komisyon), bankalar.Sum(b => b.Net));
    }

    private static int Taksit(string? aciklama)
    {
        // An empty description means a single payment.
        if (string.IsNullOrWhiteSpace(aciklama))
            return 1;

        var m = KkRegex.Match(aciklama);
        // "KK 06" captures 6; "KK0" captures 0, which is below 1 and so counts as one installment,
        // as does a description with no match.
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out var taksit) || taksit < 1)
            return 1;

        // Counts above 12 are clamped here; OranBul caps again at 9 when it picks a column.
        return taksit <= 12 ? taksit : 12;
    }

    /// <summary>
    /// Taksit sayısına (en çok 9) ait oran; boşsa daha küçük taksitlerin ilk dolu oranı.
    /// </summary>
    internal static decimal? OranBul(decimal?[]? oranlar, int taksit)
    {
        // No rate row for the bank gives null, which callers treat as rate 0 with OranEksik set.
        if (oranlar is null)
            return null;

        // The search starts at the installment count, capped at 9 for the nine columns, and walks
        // down to the first filled rate: 12 installments start at oran9, and 6 installments with
        // oran6 empty and oran5 filled return oran5. A count below 1 skips the loop and gives
        // null.
        for (var i = Math.Min(taksit, 9); i >= 1; i--)
        {
            var oran = oranlar[i - 1];
            if (oran.HasValue)
                return oran.Value;
        }
        return null;
    }

    /// <summary>
    /// Kasa '---' ve adı 'X---' ile başlayan hayalet bankalar ad almaz.
    /// </summary>
    private static string? BankalarAdi(string bankaKod, Dictionary<string, string> muh, Dictionary<string, string> kod)
    {
        // '---' is the junk cash code and never gets a name.
        if (bankaKod == "---")
            return null;

        // The name matched by muhasebe code wins over the first name found by ban_kod.
        var ad = muh.GetValueOrDefault(bankaKod) ?? kod.GetValueOrDefault(bankaKod);
        // Names starting with "X---" resolve to null, the same as a missing name.
        if (string.IsNullOrWhiteSpace(ad) || ad.StartsWith("X---", StringComparison.Ordinal))
            return null;

        return ad;
    }

    /// <summary>
    /// A name that is blank or only repeats the code, ignoring case and surrounding spaces, does
    /// not count as a real name: for code "B1", " b1 " is rejected.
    /// </summary>
    private static bool KayitliAdGecerli(string bankaKod, string? ad) =>
        !string.IsNullOrWhiteSpace(ad) && !string.Equals(ad.Trim(), bankaKod, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Display order: saved commission name, then the BANKALAR name, then "Tanımsız (code)", so the
    /// result is never empty. The saved name is returned as stored, untrimmed.
    /// </summary>
    private static string AdCoz(string bankaKod, OranSatiri? oran, Dictionary<string, string> muh, Dictionary<string, string> kod)
    {
        if (oran is not null && KayitliAdGecerli(bankaKod, oran.Ad))
            return oran.Ad;

        return BankalarAdi(bankaKod, muh, kod) ?? $"Tanımsız ({bankaKod})";
    }

    /// <summary>
    /// Editor view: the saved name is trimmed; without a usable saved name the BANKALAR name is
    /// used, then the saved text even if it only repeats the code, and finally an empty string.
    /// </summary>
    internal static string EditorAdi(string bankaKod, string? kayitliAd, Dictionary<string, string> muh, Dictionary<string, string> kod)
    {
        if (KayitliAdGecerli(bankaKod, kayitliAd))
            return kayitliAd!.Trim();

        return BankalarAdi(bankaKod, muh, kod) ?? kayitliAd?.Trim() ?? "";
    }

    /// <summary>
    /// Save path: like EditorAdi, but the last fallback is the code itself, which callers have
    /// already checked is not blank.
    /// </summary>
    internal static string KayitAdi(string bankaKod, string? gelenAd, Dictionary<string, string> muh, Dictionary<string, string> kod)
    {
        if (KayitliAdGecerli(bankaKod, gelenAd))
            return gelenAd!.Trim();

        return BankalarAdi(bankaKod, muh, kod) ?? bankaKod;
    }

    /// <summary>
    /// Candidate list for the rate editor: drops the '---' code and names starting with "X---",
    /// trims code and name, and sorts by name with Turkish culture ignoring case, so letters such
    /// as Ç and Ş fall in Turkish alphabetical order, then by code.
    /// </summary>
    internal static List<KomisyonBankaAdayiDto> BankaAdaylari(Dictionary<string, string> kod) =>
        kod
            .Where(kv => kv.Key != "---" && !string.IsNullOrWhiteSpace(kv.Value) && !kv.Value.StartsWith("X---", StringComparison.Ordinal))
            .Select(kv => new KomisyonBankaAdayiDto { BankaKod = kv.Key.Trim(), BankaAd = kv.Value.Trim() })
            .OrderBy(b => b.BankaAd, StringComparer.Create(new CultureInfo("tr-TR"), true))
            .ThenBy(b => b.BankaKod, StringComparer.Ordinal)
            .ToList();
}
