/*
 * Serves the customer portal's data access. For one logged-in customer user it works out which
 * account (cari) codes that user may see, then reads balances, company details, orders, quotes,
 * stock movements, product lists and prices limited to those codes. Nearly every query embeds the
 * shared KapsamKumesiSql text as an IN list or a derived table keyed by @kullaniciId. Most also
 * add MusteriSrmrkSuzgeci's center filter, so a GR-linked account sees only its own
 * responsibility-center rows. Each public method opens its own connection from the factory and
 * disposes it before returning, and only the company-detail update uses a transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Musteri;
using IsYeriApi.Contracts.Teklif;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public class MusteriRepository : IMusteriRepository
{
    /// <summary>
    /// Yields a new open SqlConnection per call. Every method here disposes the one it gets, so no
    /// connection is shared between calls.
    /// </summary>
    private readonly SqlConnectionFactory _connectionFactory;
    /// <summary>
    /// Used only by GetUrunFiyatimAsync, which passes it a stock code and an account code to get
    /// the list price and discount rates.
    /// </summary>
    private readonly IStokRepository _stokRepository;

    /// <summary>
    /// SQL fragment that needs an address table aliased as a. It joins street, neighbourhood, lane
    /// and building number with single spaces, skips blank parts and prefixes the number with
    /// "No:". Example: an empty cadde, mahalle "X" and apt "5" build " X No:5", and the outer trims
    /// reduce it to "X No:5".
    /// </summary>
    private const string AdresIfadesi = @"
                LTRIM(RTRIM(
                    ISNULL(a.adr_cadde, '') +
                    CASE WHEN ISNULL(a.adr_mahalle, '') <> '' THEN ' ' + a.adr_mahalle ELSE '' END +
                    CASE WHEN ISNULL(a.adr_sokak,   '') <> '' THEN ' ' + a.adr_sokak   ELSE '' END +
                    CASE WHEN ISNULL(a.adr_Apt_No,  '') <> '' THEN ' No:' + a.adr_Apt_No ELSE '' END
                ))";

    /// <summary>
    /// Header columns for one quote document. The query that includes them must alias the orders
    /// table as sip and GROUP BY seri and sira, because every other column here is an aggregate.
    /// The three counters feed TeklifBasligiOku, which turns them into the status label.
    /// </summary>
    private const string TeklifBaslikKolonlari = @"
                sip.sip_evrakno_seri  AS seri,
                sip.sip_evrakno_sira  AS sira,
                COUNT(*)              AS satirSayisi,
                -- ISNULL: tek bir iskonto NULL ise o satır SUM'dan düşer ve genelToplam olduğundan
                -- KÜÇÜK görünür (mali hata). Formül TeklifRepository'nin genelToplam'ı ile aynı.
                SUM(sip.sip_tutar
                    - (ISNULL(sip.sip_iskonto_1, 0) + ISNULL(sip.sip_iskonto_2, 0) + ISNULL(sip.sip_iskonto_3, 0)
                       + ISNULL(sip.sip_iskonto_4, 0) + ISNULL(sip.sip_iskonto_5, 0) + ISNULL(sip.sip_iskonto_6, 0))
                    + ISNULL(sip.sip_vergi, 0))                                             AS genelToplam,
                -- Durum sayaçları (gövdeye ÇIKMAZ, yalnız etiketi türetir):
                SUM(CASE WHEN sip.sip_teslim_miktar >= sip.sip_miktar THEN 1 ELSE 0 END)    AS teslimEdilenSatir,
                SUM(CASE WHEN sip.sip_kapat_fl = 1 THEN 1 ELSE 0 END)                       AS kapatilanSatir,
                SUM(CASE WHEN sip.sip_OnaylayanKulNo > 0 THEN 1 ELSE 0 END)                 AS onaylananSatir";

    /// <summary>
    /// Product-list version query: the count of active stock cards plus a checksum aggregate over
    /// the same fields the product list returns. ISNULL turns the aggregate's NULL on zero rows
    /// into 0. GetUrunlerimSurumAsync and GetUrunlerimAsync both run this exact text, so they
    /// compute their version strings the same way.
    /// </summary>
    private const string UrunSurumSql = @"
            SELECT
                COUNT(*) AS satirSayisi,
                ISNULL(CHECKSUM_AGG(CHECKSUM(
                    sto_kod, sto_isim, sto_birim1_ad,
                    sto_birim2_ad, sto_birim2_katsayi,
                    sto_birim3_ad, sto_birim3_katsayi)), 0) AS ozet
            FROM dbo.STOKLAR
            WHERE sto_pasif_fl = 0;";

    private const string KapsamKumesiSql = @"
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
                --     olarak kapalı — GR carilerinin hepsi aynı firmanın (ORNEK AS) kopyası ve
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
    /// Lists the (account, center) pairs of a GR-linked user. The first part is the user's own link
    /// when its center code is non-blank. The second part is each row of the extra center table
    /// whose user is an active customer and whose center is non-blank. UNION drops a pair that
    /// appears in both parts, and both parts trim the center code so it matches trimmed codes
    /// elsewhere.
    /// </summary>
    private const string GrCiftleriSql = @"
        SELECT k.cari_kod, LTRIM(RTRIM(k.srmrk_kodu)) AS srmrk_kodu
        FROM dbo.APP_KULLANICILAR k
        WHERE k.id = @kullaniciId
          AND k.aktif = 1
          AND k.rol = N'musteri'
          AND k.cari_kod IS NOT NULL
          AND NULLIF(LTRIM(RTRIM(ISNULL(k.srmrk_kodu, N''))), N'') IS NOT NULL

        UNION

        SELECT g.cari_kod, LTRIM(RTRIM(g.srmrk_kodu)) AS srmrk_kodu
        FROM dbo.APP_KULLANICI_GR_MERKEZLERI g
        INNER JOIN dbo.APP_KULLANICILAR gk ON gk.id = g.kullanici_id
        WHERE g.kullanici_id = @kullaniciId
          AND gk.aktif = 1
          AND gk.rol = N'musteri'
          AND LTRIM(RTRIM(ISNULL(g.srmrk_kodu, N''))) <> N''";

    /// <summary>
    /// Turkish culture for upper-casing, so a dotted "i" becomes "İ" rather than the invariant "I".
    /// </summary>
    private static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");

    public MusteriRepository(SqlConnectionFactory connectionFactory, IStokRepository stokRepository)
    {
        _connectionFactory = connectionFactory;
        _stokRepository = stokRepository;
    }

    /// <summary>
    /// Builds one row per visible account that is not a GR bucket account. The balance is debit
    /// minus credit movements, plus pending dispatch totals, minus pending return totals. Each
    /// movement is converted at gk.k when that is positive and otherwise at the row's own
    /// cha_d_kur.
    /// </summary>
    public async Task<IReadOnlyList<MusteriCariDto>> GetCarilerimAsync(int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // The pending sums come from derived tables grouped per account, and they are read through
        // MAX. The join to movements repeats that one value on every movement row, so SUM would
        // multiply it: a pending 50 over three movement rows gives MAX 50 but SUM 150. The
        // movement filters sit in the LEFT JOIN's ON, so an account with no movements still
        // appears, with a balance built from the pending terms alone.
        var sql = @"
    WITH " + CariGuncelKur.Cte("") + @"
    SELECT
        c.cari_kod,
        " + MusteriSrmrkSuzgeci.UnvanIfadesi("c.cari_kod", "c.cari_unvan1") + @" AS cari_unvan1,
        ISNULL(SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * (CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END) ELSE 0 END), 0) -
        ISNULL(SUM(CASE WHEN h.cha_tip = 1 THEN h.cha_meblag * (CASE WHEN gk.k > 0 THEN gk.k ELSE h.cha_d_kur END) ELSE 0 END), 0)
        + ISNULL(MAX(bi.bekleyenTutar), 0)
        - ISNULL(MAX(bii.iadeTutar), 0) AS bakiye
    FROM dbo.CARI_HESAPLAR c
    LEFT JOIN dbo.CARI_HESAP_HAREKETLERI h
        ON c.cari_kod = h.cha_kod AND h.cha_iptal = 0
       AND " + MusteriSrmrkSuzgeci.Suzgec("h.cha_kod", "h.cha_srmrkkodu") + @"
    LEFT JOIN gkur gk ON gk.kod = h.cha_kod AND gk.cins = h.cha_d_cins
    LEFT JOIN (
        SELECT sth_cari_kodu,
               SUM(sth_tutar
                 - ISNULL(sth_iskonto1, 0) - ISNULL(sth_iskonto2, 0) - ISNULL(sth_iskonto3, 0)
                 - ISNULL(sth_iskonto4, 0) - ISNULL(sth_iskonto5, 0) - ISNULL(sth_iskonto6, 0)
                 + ISNULL(sth_vergi, 0)) AS bekleyenTutar
        FROM dbo.STOK_HAREKETLERI
        WHERE sth_iptal = 0
          AND sth_evraktip = 1
          AND sth_tip = 1
          AND sth_fat_uid = '00000000-0000-0000-0000-000000000000'
          AND " + MusteriSrmrkSuzgeci.Suzgec("sth_cari_kodu", "sth_cari_srm_merkezi") + @"
        GROUP BY sth_cari_kodu
    ) bi ON bi.sth_cari_kodu = c.cari_kod
    -- Bekleyen satış İADESİ irsaliyeleri — yukarıdakinin ALACAK yönlü aynası, bakiyeden DÜŞÜLÜR.
    -- ⚠ PORTAL'DA BU KOL ZORUNLU, opsiyonel değil: cari EKSTRESİ Portal'da da PAYLAŞILAN
    --   /cariler/{kod}/hareketler ucundan besleniyor (customer:self kapsamı var) ve o uç iade
    --   satırını zaten gösteriyor. Bu kol eklenmeseydi Portal'da Cari Hesaplarım listesi ile
    --   ekstre birbirini TUTMAZDI — yorumun başında anlatılan hatanın aynısı, bu kez müşterinin
    --   gözü önünde.
    -- Süzgeç yine ON'da değil, türetilmiş tablonun WHERE'inde (LEFT JOIN INNER'a dönmesin).
    LEFT JOIN (
        SELECT bis.sth_cari_kodu, SUM(" + BekleyenIadeSql.NetTutar("bis") + @") AS iadeTutar
        FROM dbo.STOK_HAREKETLERI bis
        WHERE " + BekleyenIadeSql.Kosul("bis") + @"
          AND " + MusteriSrmrkSuzgeci.Suzgec("bis.sth_cari_kodu", "bis.sth_cari_srm_merkezi") + @"
        GROUP BY bis.sth_cari_kodu
    ) bii ON bii.sth_cari_kodu = c.cari_kod
    WHERE c.cari_kod IN (
" + KapsamKumesiSql + @"
    )
      -- GR KOVA CARİLERİ BU LİSTEDE DEĞİL — /musteri/gr-hesaplarim'a taşındılar (10.08.2026).
      -- İkisi aynı hesabı döndürseydi Portal onu tek listede İKİ satır olarak çizerdi (cari
      -- satırı + GR rozetli satır) ve ana sayfadaki hesap sayacı çift sayardı; iki uç da aynı
      -- parayı gösterdiği için müşteri bakiyesinin iki katını görürdü.
      -- Erişim KÜMESİ dokunulmadan duruyor (yukarıdaki IN): GR carisinin ekstresi/faturası
      -- IsKendiCarisiAsync ile hâlâ açık. Bu satır yalnız GÖSTERİMİ bölüyor ve bölme
      -- gr-hesaplarim'daki predikatın TAM DEĞİLİ — ortak tanım için bkz. GrCarisiMi.
      AND NOT " + MusteriGrCiftleri.GrCarisiMi("c.cari_kod") + @"
    GROUP BY c.cari_kod, c.cari_unvan1
    ORDER BY c.cari_kod";
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
        // Handed the finished command and connection before execution. The gkur CTE text in the
        // query came from CariGuncelKur.Cte, and this call from the same helper completes the
        // command for it.
        await CariGuncelKur.BaglaAsync(cmd, conn, ct);

        var liste = new List<MusteriCariDto>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // bakiye is never DBNull: each of its four terms is wrapped in ISNULL, so an account
            // with nothing at all reads as 0.
            liste.Add(new MusteriCariDto
            {
                Kod = reader["cari_kod"]?.ToString() ?? string.Empty,
                Unvan = reader["cari_unvan1"]?.ToString() ?? string.Empty,
                Bakiye = Convert.ToDecimal(reader["bakiye"])
            });
        }

        return liste;
    }

    /// <summary>
    /// Returns the access set itself as codes sorted ascending, skipping blank or whitespace-only
    /// codes. An inactive user, or one with no linked account, gets an empty list.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetKapsamCariKodlariAsync(int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        var sql = @"
            SELECT km.cari_kod
            FROM (
" + KapsamKumesiSql + @"
            ) km
            ORDER BY km.cari_kod";
        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);

        var kodlar = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // The code is added as read, untrimmed, so callers receive the stored form.
            var kod = reader["cari_kod"]?.ToString();
            if (!string.IsNullOrWhiteSpace(kod))
                kodlar.Add(kod);
        }
        return kodlar;
    }

    /// <summary>
    /// Picks one account from the visible set. The user's directly linked account comes first, then
    /// codes starting with "120.", then the rest, each group ordered by code. Returns null when the
    /// set is empty, for example for an inactive or non-customer user.
    /// </summary>
    public async Task<MusteriFirmaBilgisiDto?> GetFirmaBilgilerimAsync(int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // vergiNo prefers the trimmed identity number and falls back to the tax-office number when
        // that is NULL or blank. The address row is LEFT JOINed on the account's billing address
        // number, so an account without one still returns its name and contact fields with a null
        // address.
        var sql = @"
            SELECT TOP 1
                c.cari_kod,
                c.cari_unvan1,
                " + AdresIfadesi + @" AS adres,
                a.adr_ilce AS ilce,
                a.adr_il   AS il,
                c.cari_vdaire_adi AS vergiDairesi,
                COALESCE(NULLIF(LTRIM(RTRIM(ISNULL(c.cari_VergiKimlikNo, ''))), ''),
                         c.cari_vdaire_no) AS vergiNo,
                a.adr_tel_no1 AS telNo1, a.adr_tel_bolge_kodu AS telBolge, a.adr_tel_ulke_kodu AS telUlke,
                c.cari_CepTel AS cepTel,
                c.cari_EMail AS ePosta,
                -- GR hesabında bu dolu gelir ve künyenin GERİ KALANI aşağıda C# tarafında
                -- boşaltılır: adres/vergi/telefon kova carimizin (ORNEK AS) bilgileri, müşterinin
                -- DEĞİL. Bkz. MusteriFirmaBilgisiDto.Duzenlenebilir.
                " + MusteriSrmrkSuzgeci.SrmrkIfadesi("c.cari_kod") + @" AS srmrk
            FROM (" + KapsamKumesiSql + @") km
            INNER JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = km.cari_kod
            LEFT JOIN dbo.CARI_HESAP_ADRESLERI a
                ON a.adr_cari_kod = c.cari_kod
               AND a.adr_adres_no = c.cari_fatura_adres_no
               AND a.adr_iptal = 0
            OUTER APPLY (
                SELECT TOP 1 k.cari_kod
                FROM dbo.APP_KULLANICILAR k
                WHERE k.id = @kullaniciId AND k.aktif = 1 AND k.rol = N'musteri'
            ) kul
            ORDER BY CASE WHEN km.cari_kod = kul.cari_kod THEN 0
                          WHEN km.cari_kod LIKE '120.%'   THEN 1
                          ELSE 2 END,
                     km.cari_kod";
        using var cmd = new SqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Only the first row is used; the ORDER BY above decides which account that is.
        if (!await reader.ReadAsync(ct))
            return null;

        // Local helper over MetinOku: DBNull, NULL and whitespace-only text become null, and
        // anything else is trimmed.
        string? Oku(string ad) => MetinOku(reader[ad]);

        // A non-null center expression marks a GR account. Only the code and the display name are
        // returned, with Duzenlenebilir false, so address, tax and phone stay null.
        var gr = Oku("srmrk");
        if (gr is not null)
        {
            return new MusteriFirmaBilgisiDto
            {
                Kod = Oku("cari_kod"),
                Unvan = gr,
                Duzenlenebilir = false
            };
        }

        // For a normal account the phone combines the billing address landline parts with the
        // account's mobile number through CariTelefonu.TamNumara.
        return new MusteriFirmaBilgisiDto
        {
            Kod = Oku("cari_kod"),
            Unvan = Oku("cari_unvan1"),
            Adres = Oku("adres"),
            Ilce = Oku("ilce"),
            Il = Oku("il"),
            VergiDairesi = Oku("vergiDairesi"),
            VergiNo = Oku("vergiNo"),
            Telefon = CariTelefonu.TamNumara(
                Oku("telNo1"),
                Oku("telBolge"),
                Oku("telUlke"),
                Oku("cepTel")),
            EPosta = Oku("ePosta")
        };
    }

    /// <summary>Adresi, ilçeyi ve telefonu günceller; her değişiklik <c>APP_MUSTERI_BILGI_LOG</c>
    /// izine yazılır.</summary>
    public async Task<MusteriFirmaGuncelleSonuc> GuncelleFirmaBilgilerimAsync(int kullaniciId, MusteriFirmaBilgisiGuncelleDto istek, CancellationToken ct = default)
    {
        // Inputs are trimmed and upper-cased with Turkish rules before validation, so the length
        // limits apply to the stored form. A null Adres or Ilce becomes empty and fails the
        // emptiness check.
        var adres = TrKultur.TextInfo.ToUpper((istek.Adres ?? string.Empty).Trim());
        var ilce = TrKultur.TextInfo.ToUpper((istek.Ilce ?? string.Empty).Trim());
        // TelefonNormalize returns 0 to 10 digits, so the later check can only reject 1 to 9
        // digits. An empty phone is accepted and written as an empty string.
        var telefon = TelefonNormalize(istek.Telefon);

        if (adres.Length == 0)
            return MusteriFirmaGuncelleSonuc.Gecersiz("Adres boş bırakılamaz.");
        if (adres.Length > 127)
            return MusteriFirmaGuncelleSonuc.Gecersiz("Adres en fazla 127 karakter olabilir.");
        if (ilce.Length == 0)
            return MusteriFirmaGuncelleSonuc.Gecersiz("İlçe boş bırakılamaz.");
        if (ilce.Length > 50)
            return MusteriFirmaGuncelleSonuc.Gecersiz("İlçe en fazla 50 karakter olabilir.");
        var telefonHane = telefon.Length;
        if (telefonHane > 0 && telefonHane < 10)
            return MusteriFirmaGuncelleSonuc.Gecersiz("Telefon 10 haneli olmalı (başında 0 olmadan).");

        // The connection is opened only after every input check has passed, so rejected input
        // makes no database round trip.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // Refuses the whole update when the user's own linked account is in the GR bucket. The
        // check runs before the transaction with a 5-second timeout, and the CASE always yields 1
        // or 0 for Convert.ToInt32.
        using (var grCmd = new SqlCommand("SELECT CASE WHEN " + @"
        EXISTS (SELECT 1 FROM dbo.APP_KULLANICILAR bgk
                 WHERE bgk.id = @kullaniciId AND bgk.aktif = 1 AND bgk.rol = N'musteri'
                   AND bgk.cari_kod LIKE '120.20.0001%') THEN 1 ELSE 0 END", conn) { CommandTimeout = 5 })
        {
            grCmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
            var grMi = await grCmd.ExecuteScalarAsync(ct);
            if (Convert.ToInt32(grMi) == 1)
                return MusteriFirmaGuncelleSonuc.GrHesabi;
        }

        // One transaction covers reading the old values, every UPDATE and every log row. A failure
        // anywhere leaves no address changed and no partial log behind.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // Each target's old address, district and phone are read inside the transaction and
            // before any UPDATE, so the log records the pre-change values.
            var hedefler = new List<(string Kod, short AdresNo, string? Adres, string? Ilce, string? Telefon)>();
            // The reader is scoped to this block and closed before the UPDATE loop. A
            // SqlConnection allows only one open reader unless MARS is enabled, so further
            // commands on conn would fail while it stays open.
            await using (var cmd = new SqlCommand(@"
                SELECT c.cari_kod, a.adr_adres_no,
                       " + AdresIfadesi + @" AS adres,
                       a.adr_ilce, a.adr_tel_no1, a.adr_tel_bolge_kodu, a.adr_tel_ulke_kodu
                FROM (" + KapsamKumesiSql + @") km
                INNER JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = km.cari_kod
                INNER JOIN dbo.CARI_HESAP_ADRESLERI a
                    ON a.adr_cari_kod = c.cari_kod
                   AND a.adr_adres_no = c.cari_fatura_adres_no
                   AND a.adr_iptal = 0
                -- ⚠ GR CARİLERİ HEDEF LİSTESİNE HİÇ GİRMEZ. Karma bir hesapta küme artık GR
                -- kovasını da içeriyor; kloz olmasaydı UPDATE döngüsü o kovanın ORTAK adres
                -- satırını ezer ve kovadaki BÜTÜN müşterilerin fatura künyesi tek müşterinin
                -- yazdığıyla değişirdi (Mikro'daki kayıt da kalıcı bozulurdu).
                WHERE c.cari_kod NOT LIKE '120.20.0001%'", conn, tx))
            {
                cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
                await using var reader = await cmd.ExecuteReaderAsync(ct);
                while (await reader.ReadAsync(ct))
                {
                    // The old phone is rebuilt from the address row's landline parts only (mobile
                    // passed as null), which is the value IzYazAsync compares with the new phone.
                    hedefler.Add((
                        reader.GetString(0),
                        Convert.ToInt16(reader.GetValue(1)),
                        reader["adres"] as string,
                        reader["adr_ilce"] as string,
                        CariTelefonu.TamNumara(
                            reader["adr_tel_no1"] as string,
                            reader["adr_tel_bolge_kodu"] as string,
                            reader["adr_tel_ulke_kodu"] as string,
                            null)));
                }
            }

            // No billing address row exists among the visible non-GR accounts. The transaction is
            // rolled back and AdresSatiriYok is returned instead of committing zero updates.
            if (hedefler.Count == 0)
            {
                await tx.RollbackAsync(ct);
                return MusteriFirmaGuncelleSonuc.AdresSatiriYok;
            }

            // etkilenen sums the rows changed across all targets and is returned through Tamam.
            var etkilenen = 0;
            foreach (var hedef in hedefler)
            {
                // The whole typed address goes into adr_cadde and the other three parts are
                // blanked, so AdresIfadesi reads back exactly the typed text. Otherwise "ATATÜRK
                // CAD. NO:3" with an old sokak "B" would read back as "ATATÜRK CAD. NO:3 B".
                await using (var cmd = new SqlCommand(@"
                    UPDATE dbo.CARI_HESAP_ADRESLERI
                       SET adr_cadde = @adres,
                           adr_mahalle = N'',
                           adr_sokak = N'',
                           adr_Apt_No = N'',
                           adr_ilce = @ilce,
                           adr_tel_no1 = @telefon,
                           adr_lastup_date = GETDATE()
                     WHERE adr_cari_kod = @kod AND adr_adres_no = @adresNo AND adr_iptal = 0", conn, tx))
                {
                    cmd.Parameters.AddWithValue("@adres", adres);
                    cmd.Parameters.AddWithValue("@ilce", ilce);
                    cmd.Parameters.AddWithValue("@telefon", telefon);
                    cmd.Parameters.AddWithValue("@kod", hedef.Kod);
                    cmd.Parameters.AddWithValue("@adresNo", hedef.AdresNo);
                    etkilenen += await cmd.ExecuteNonQueryAsync(ct);
                }

                // All three fields are logged per account; IzYazAsync skips any field whose
                // trimmed old and new text are equal.
                await IzYazAsync(conn, tx, kullaniciId, hedef.Kod, "adres", hedef.Adres, adres, ct);
                await IzYazAsync(conn, tx, kullaniciId, hedef.Kod, "ilce", hedef.Ilce, ilce, ct);
                await IzYazAsync(conn, tx, kullaniciId, hedef.Kod, "telefon", hedef.Telefon, telefon, ct);
            }

            // Committed only after every target's update and log rows have been written.
            await tx.CommitAsync(ct);
            return MusteriFirmaGuncelleSonuc.Tamam(etkilenen);
        }
        catch
        {
            // Rolls back on any exception, cancellation included, and rethrows so the caller sees
            // the original error.
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Writes one audit row on the caller's connection and transaction. The comparison is ordinal
    /// after trimming, so "abc" against "ABC" is logged but " ABC " against "ABC" is not. A null
    /// old or new value is stored as SQL NULL.
    /// </summary>
    private static async Task IzYazAsync(SqlConnection conn, SqlTransaction tx, int kullaniciId, string cariKod, string alan, string? eski, string? yeni, CancellationToken ct)
    {
        if (string.Equals((eski ?? string.Empty).Trim(), (yeni ?? string.Empty).Trim(), StringComparison.Ordinal))
            return;

        await using var cmd = new SqlCommand(@"
            INSERT INTO dbo.APP_MUSTERI_BILGI_LOG (kullanici_id, cari_kod, alan, eski_deger, yeni_deger)
            VALUES (@kullaniciId, @cariKod, @alan, @eski, @yeni)", conn, tx);
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
        cmd.Parameters.AddWithValue("@cariKod", cariKod);
        cmd.Parameters.AddWithValue("@alan", alan);
        cmd.Parameters.AddWithValue("@eski", (object?)eski ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@yeni", (object?)yeni ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Keeps digits only, removes a leading country code or trunk zero, and keeps at most the last
    /// ten digits. Example: "+90 (532) 000 00 00" gives twelve digits starting with 90, so
    /// 5320000000. "0532 000 00 00" gives eleven digits starting with 0, with the same result, and
    /// null gives "".
    /// </summary>
    private static string TelefonNormalize(string? ham)
    {
        var rakamlar = new string((ham ?? string.Empty).Where(char.IsDigit).ToArray());
        // The two prefix rules apply only at exactly 12 and 11 digits. A 10-digit number starting
        // with 90 or 0 is kept as is.
        if (rakamlar.StartsWith("90", StringComparison.Ordinal) && rakamlar.Length == 12)
            rakamlar = rakamlar.Substring(2);
        if (rakamlar.StartsWith('0') && rakamlar.Length == 11)
            rakamlar = rakamlar.Substring(1);
        // Longer input keeps its tail: a 14-digit string 12345678901234 becomes 5678901234.
        return rakamlar.Length <= 10 ? rakamlar : rakamlar.Substring(rakamlar.Length - 10);
    }

    /// <summary>
    /// Returns null for a blank code, no single order account, an unknown or inactive stock code,
    /// no price found, a non-positive price, or a price whose DovizCinsi is not 0. Otherwise each
    /// positive discount applies in turn: 100 with rates 10 and 5 gives 100 × 0.90 = 90, then 90 ×
    /// 0.95 = 85.5, and kademeler is [10, 5].
    /// </summary>
    public async Task<MusteriUrunFiyatDto?> GetUrunFiyatimAsync(int kullaniciId, string stokKod, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(stokKod))
            return null;

        var kod = stokKod.Trim();
        // The order account is resolved first, because the stock repository prices by that
        // account.
        var cariKod = await GetSiparisCarisiAsync(kullaniciId, ct);
        if (cariKod is null)
            return null;

        // This connection is disposed before the stock repository is called, so the method holds
        // no connection of its own while that call runs.
        await using (var conn = await _connectionFactory.CreateOpenConnectionAsync(ct))
        {
            using var pasifCmd = new SqlCommand("SELECT TOP 1 1 FROM dbo.STOKLAR WHERE sto_kod = @kod AND sto_pasif_fl = 0", conn);
            pasifCmd.Parameters.AddWithValue("@kod", kod);
            if (await pasifCmd.ExecuteScalarAsync(ct) is null)
                return null;
        }

        var fiyat = await _stokRepository.GetSatisFiyatAsync(kod, cariKod);
        if (fiyat is null || !fiyat.FiyatBulundu)
            return null;
        if (fiyat.BirimFiyat <= 0m || fiyat.DovizCinsi != 0)
            return null;

        var net = fiyat.BirimFiyat;
        var kademeler = new List<decimal>(6);
        // Rates of zero or less are skipped entirely and do not appear in kademeler.
        foreach (var oran in fiyat.IskontoOranlari)
        {
            if (oran <= 0m)
                continue;
            net *= 1m - oran / 100m;
            kademeler.Add(oran);
        }

        // Code and name fall back to the trimmed request code when the price result leaves them
        // null; the gross price is passed alongside the net one.
        return new MusteriUrunFiyatDto(
            fiyat.StokKod ?? kod,
            fiyat.StokIsim ?? kod,
            fiyat.BirimAdi,
            net,
            fiyat.BirimFiyat,
            kademeler,
            fiyat.KdvOrani,
            fiyat.Birim2Ad,
            fiyat.Birim2Carpan,
            fiyat.Birim3Ad,
            fiyat.Birim3Carpan);
    }

    /// <summary>
    /// Lists each GR (account, center) pair of the user with debit, credit and balance. The amounts
    /// come from that account's movements whose trimmed center code equals the pair's center,
    /// converted at each row's own cha_d_kur. The display name falls back to the center code when
    /// no active center name exists, and a pair with no movements gets 0 for all three amounts
    /// through ISNULL.
    /// </summary>
    public async Task<IReadOnlyList<MusteriGrHesapDto>> GetGrHesaplarimAsync(int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        var sql = @"
            SELECT
                grc.cari_kod    AS grCariKod,
                grc.srmrk_kodu  AS srmrkKodu,
                ISNULL(NULLIF(LTRIM(RTRIM(ISNULL(som.som_isim, N''))), N''), grc.srmrk_kodu)
                                AS gosterimAdi,
                ISNULL(hh.borc, 0)                        AS borc,
                ISNULL(hh.alacak, 0)                      AS alacak,
                ISNULL(hh.borc, 0) - ISNULL(hh.alacak, 0) AS bakiye
            FROM (" + GrCiftleriSql + @") grc
            -- İptal/gizli kova carisi listelenmez: erişim kümesi de (MusteriCariKumesi) aynı
            -- iki bayrağı süzüyor, yani buradan çıkarmamak listede görünen ama açılmayan bir
            -- satır üretirdi.
            INNER JOIN dbo.CARI_HESAPLAR c
                ON c.cari_kod = grc.cari_kod
               AND c.cari_iptal = 0
               AND c.cari_hidden = 0
            LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som
                ON LTRIM(RTRIM(som.som_kod)) = grc.srmrk_kodu
               AND som.som_iptal = 0
            OUTER APPLY (
                SELECT SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END) AS borc,
                       SUM(CASE WHEN h.cha_tip = 1 THEN h.cha_meblag * h.cha_d_kur ELSE 0 END) AS alacak
                FROM dbo.CARI_HESAP_HAREKETLERI h
                WHERE h.cha_kod = grc.cari_kod
                  AND h.cha_iptal = 0
                  AND LTRIM(RTRIM(ISNULL(h.cha_srmrkkodu, N''))) = grc.srmrk_kodu
            ) hh
            -- carilerim'deki NOT GrCarisiMi'nin TAM DEĞİLİ — ikisi tek tanıma (GrCarisiMi)
            -- dayandığı için hesap listelerden tam birinde çıkar. DB constraint'leri çiftleri
            -- zaten GR'ye kilitliyor; bu kloz constraint devre dışı bırakılırsa kova olmayan
            -- bir cariyi GR rozetiyle göstermemek için duruyor (o hâlde carilerim'de çıkar).
            WHERE " + MusteriGrCiftleri.GrCarisiMi("grc.cari_kod") + @"
            ORDER BY gosterimAdi, grc.cari_kod";
        // Only @kullaniciId is bound; GrCiftleriSql and GrCarisiMi read nothing else from the
        // command.
        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);

        var liste = new List<MusteriGrHesapDto>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            liste.Add(new MusteriGrHesapDto
            {
                GrCariKod = reader["grCariKod"]?.ToString() ?? string.Empty,
                SrmrkKodu = reader["srmrkKodu"]?.ToString() ?? string.Empty,
                GosterimAdi = reader["gosterimAdi"]?.ToString() ?? string.Empty,
                Borc = Convert.ToDecimal(reader["borc"]),
                Alacak = Convert.ToDecimal(reader["alacak"]),
                Bakiye = Convert.ToDecimal(reader["bakiye"])
            });
        }

        return liste;
    }

    /// <summary>
    /// Returns open, approved, unclosed order lines dated from baslangic on, oldest first. Binding
    /// baslangic.Date drops the time, so the whole start day is included.
    /// </summary>
    public async Task<IReadOnlyList<MusteriBekleyenSiparisDto>> GetBekleyenSiparislerimAsync(int kullaniciId, DateTime baslangic, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // kdvOrani is tax divided by the net line amount, times 100, rounded to a whole number:
        // net 100 with tax 20 gives 20, and a zero net gives 0. acikTutar scales the tax-inclusive
        // line total by open over ordered quantity: total 120, ordered 10 and delivered 4 give 120
        // × 6 / 10 = 72.
        var sql = @"
            SELECT
                sip.sip_evrakno_seri   AS seri,
                sip.sip_evrakno_sira   AS sira,
                sip.sip_satirno        AS satirNo,
                -- Kararlı satır kimliği; iptal isteğinde koordinat yerine bu geri gönderilir.
                sip.sip_Guid           AS uid,
                sip.sip_tarih          AS tarih,
                sip.sip_belgeno        AS belgeNo,
                sip.sip_musteri_kod    AS cariKodu,
                -- GR hesabında ham ünvan kova carimizin adını yazar; müşteri kendi sorumluluk
                -- merkezi adını görmeli.
                " + MusteriSrmrkSuzgeci.UnvanIfadesi("c.cari_kod", "c.cari_unvan1") + @" AS cariUnvan,
                sip.sip_stok_kod       AS stokKodu,
                sto.sto_isim           AS stokIsim,
                sto.sto_birim1_ad      AS birimAdi,
                sip.sip_miktar         AS miktar,
                sip.sip_teslim_miktar  AS teslimMiktar,
                -- Açık miktar negatif olamaz: bazı kayıtlarda teslim > miktar olabiliyor (manuel
                -- düzeltme); bu durumda açık miktar/tutar 0'a sabitlenir.
                CASE WHEN sip.sip_miktar - sip.sip_teslim_miktar > 0
                     THEN sip.sip_miktar - sip.sip_teslim_miktar
                     ELSE 0 END        AS acikMiktar,
                sip.sip_b_fiyat        AS birimFiyat,
                CASE
                    WHEN (sip.sip_tutar - (ISNULL(sip.sip_iskonto_1, 0) + ISNULL(sip.sip_iskonto_2, 0) + ISNULL(sip.sip_iskonto_3, 0)
                          + ISNULL(sip.sip_iskonto_4, 0) + ISNULL(sip.sip_iskonto_5, 0) + ISNULL(sip.sip_iskonto_6, 0))) > 0
                    THEN ROUND(
                            ISNULL(sip.sip_vergi, 0)
                            / (sip.sip_tutar - (ISNULL(sip.sip_iskonto_1, 0) + ISNULL(sip.sip_iskonto_2, 0) + ISNULL(sip.sip_iskonto_3, 0)
                               + ISNULL(sip.sip_iskonto_4, 0) + ISNULL(sip.sip_iskonto_5, 0) + ISNULL(sip.sip_iskonto_6, 0)))
                            * 100, 0)
                    ELSE 0
                END                    AS kdvOrani,
                -- ISNULL: herhangi bir iskonto NULL ise tüm açık tutar NULL'a düşüyordu (mali hata).
                CASE WHEN sip.sip_miktar > 0 AND sip.sip_miktar - sip.sip_teslim_miktar > 0
                     THEN (sip.sip_tutar
                           - (ISNULL(sip.sip_iskonto_1, 0) + ISNULL(sip.sip_iskonto_2, 0) + ISNULL(sip.sip_iskonto_3, 0)
                              + ISNULL(sip.sip_iskonto_4, 0) + ISNULL(sip.sip_iskonto_5, 0) + ISNULL(sip.sip_iskonto_6, 0))
                           + ISNULL(sip.sip_vergi, 0))
                          * (sip.sip_miktar - sip.sip_teslim_miktar) / sip.sip_miktar
                     ELSE 0
                END                    AS acikTutar
            FROM dbo.SIPARISLER sip
            LEFT JOIN dbo.CARI_HESAPLAR c   ON c.cari_kod = sip.sip_musteri_kod
            LEFT JOIN dbo.STOKLAR sto       ON sto.sto_kod = sip.sip_stok_kod
            WHERE sip.sip_iptal = 0
              AND " + SiparisBelgeTipi.KosulFor("sip") + @"
              AND sip.sip_hidden = 0
              AND sip.sip_OnaylayanKulNo > 0
              AND sip.sip_kapat_fl = 0
              AND sip.sip_teslim_miktar < sip.sip_miktar
              AND sip.sip_tarih >= @baslangic
              AND sip.sip_musteri_kod IN (
" + KapsamKumesiSql + @"
              )
              -- GR hesabı: yalnız kendi sorumluluk merkezinin siparişleri. Normal hesapta
              -- etkisiz (bkz. MusteriSrmrkSuzgeci).
              AND " + MusteriSrmrkSuzgeci.Suzgec("sip.sip_musteri_kod", "sip.sip_cari_sormerk") + @"
            -- Eski tarihler üstte (satış tarafıyla aynı sıra): en eski sipariş ilk satırda.
            ORDER BY sip.sip_tarih ASC, sip.sip_evrakno_sira ASC, sip.sip_satirno ASC";
        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 60 };
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
        cmd.Parameters.AddWithValue("@baslangic", baslangic.Date);

        var liste = new List<MusteriBekleyenSiparisDto>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Dates before 1900 are reported as null rather than passed through.
            DateTime? tarih = null;
            if (reader["tarih"] != DBNull.Value)
            {
                var ham = Convert.ToDateTime(reader["tarih"]);
                if (ham.Year >= 1900)
                    tarih = ham;
            }

            // Unit name, stock code and name are trimmed, and a blank unit becomes null.
            var birimAdi = reader["birimAdi"]?.ToString()?.Trim();
            liste.Add(new MusteriBekleyenSiparisDto
            {
                Seri = reader["seri"]?.ToString(),
                Sira = Convert.ToInt32(reader["sira"]),
                SatirNo = SqlDataReaderExtensions.GetInt32OrZero(reader, "satirNo"),
                Uid = SqlDataReaderExtensions.GetGuidOrNull(reader, "uid"),
                Tarih = tarih,
                BelgeNo = reader["belgeNo"]?.ToString(),
                CariKodu = reader["cariKodu"]?.ToString(),
                CariUnvan = reader["cariUnvan"]?.ToString(),
                StokKodu = reader["stokKodu"]?.ToString()?.Trim(),
                StokIsim = reader["stokIsim"]?.ToString()?.Trim(),
                BirimAdi = string.IsNullOrEmpty(birimAdi) ? null : birimAdi,
                Miktar = SqlDataReaderExtensions.GetDecimalOrZero(reader, "miktar"),
                TeslimMiktar = SqlDataReaderExtensions.GetDecimalOrZero(reader, "teslimMiktar"),
                AcikMiktar = SqlDataReaderExtensions.GetDecimalOrZero(reader, "acikMiktar"),
                BirimFiyat = SqlDataReaderExtensions.GetDecimalOrZero(reader, "birimFiyat"),
                KdvOrani = SqlDataReaderExtensions.GetDecimalOrZero(reader, "kdvOrani"),
                AcikTutar = SqlDataReaderExtensions.GetDecimalOrZero(reader, "acikTutar")
            });
        }

        return liste;
    }

    /// <summary>
    /// With a selected code, DogrulayanSorgu decides alone: no row gives SecimGecersiz, otherwise
    /// that row's account. Without a selection, the rows of SecenSorgu are candidates. Zero rows
    /// give Yok, and a first row with a nonzero oncelik among several gives Belirsiz. Otherwise the
    /// first row is returned.
    /// </summary>
    public async Task<MusteriOdemeCariSonuc> GetOdemeCarisiAsync(int kullaniciId, string? seciliCariKod = null, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        if (!string.IsNullOrWhiteSpace(seciliCariKod))
        {
            using var dogrulaCmd = new SqlCommand(MusteriOdemeCarisi.DogrulayanSorgu, conn);
            dogrulaCmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
            dogrulaCmd.Parameters.AddWithValue("@seciliCariKod", seciliCariKod.Trim());
            await using var dogrulaReader = await dogrulaCmd.ExecuteReaderAsync(ct);
            if (!await dogrulaReader.ReadAsync(ct))
                return MusteriOdemeCariSonuc.SecimGecersiz;

            return MusteriOdemeCariSonuc.Bulundu(new MusteriOdemeCariDto
            {
                Kod = dogrulaReader["cari_kod"]?.ToString() ?? string.Empty,
                Unvan = dogrulaReader["cari_unvan"]?.ToString() ?? string.Empty
            });
        }

        using var cmd = new SqlCommand(MusteriOdemeCarisi.SecenSorgu, conn);
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);

        // The reader is closed at the end of this block, before the candidates are judged.
        var adaylar = new List<(string Kod, string Unvan, int Oncelik)>();
        await using (var reader = await cmd.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                adaylar.Add((
                    reader["cari_kod"]?.ToString() ?? string.Empty,
                    reader["cari_unvan"]?.ToString() ?? string.Empty,
                    Convert.ToInt32(reader["oncelik"])));
            }
        }

        if (adaylar.Count == 0)
            return MusteriOdemeCariSonuc.Yok;

        var ilk = adaylar[0];
        // A first row with oncelik 0 wins even with others behind it. A single row wins whatever
        // its oncelik.
        if (ilk.Oncelik != 0 && adaylar.Count > 1)
            return MusteriOdemeCariSonuc.Belirsiz;

        return MusteriOdemeCariSonuc.Bulundu(new MusteriOdemeCariDto { Kod = ilk.Kod, Unvan = ilk.Unvan });
    }

    /// <summary>
    /// True only when a payment row carries both this order id and this user id, so another user's
    /// order id yields false. A blank id returns false without a query.
    /// </summary>
    public async Task<bool> KartOdemesiBenimMiAsync(int kullaniciId, string orderId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(orderId))
            return false;

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand("SELECT TOP 1 1 FROM ODEME_ISLEMLERI WHERE order_id = @orderId AND kullanici_id = @kullaniciId", conn);
        cmd.Parameters.AddWithValue("@orderId", orderId);
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
        return await cmd.ExecuteScalarAsync(ct) is not null;
    }

    /// <summary>
    /// Lists quote headers dated from baslangic on, newest first. Each quote sorts by its creation
    /// date when that is from 1900 on, and by its document date otherwise.
    /// </summary>
    public async Task<IReadOnlyList<MusteriTeklifDto>> GetTekliflerimAsync(int kullaniciId, DateTime baslangic, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        var sql = @"
            SELECT" + TeklifBaslikKolonlari + @",
                -- Sentinel guard'ı GEREKMEZ: WHERE'deki sip_tarih >= @baslangic (1900 sonrası)
                -- 1899-12-30 taşıyan satırları zaten eliyor.
                MIN(sip.sip_tarih)                                                          AS tarih,
                CASE WHEN MIN(sip.sip_create_date) >= '1900-01-01' THEN MIN(sip.sip_create_date)
                     ELSE MIN(sip.sip_tarih) END                                            AS siralama
            FROM dbo.SIPARISLER sip
            WHERE sip.sip_iptal = 0
              AND " + SiparisBelgeTipi.KosulFor("sip") + @"
              AND sip.sip_hidden = 0
              AND sip.sip_tarih >= @baslangic
              AND sip.sip_musteri_kod IN (
" + KapsamKumesiSql + @"
              )
              AND " + MusteriSrmrkSuzgeci.Suzgec("sip.sip_musteri_kod", "sip.sip_cari_sormerk") + @"
            GROUP BY sip.sip_evrakno_seri, sip.sip_evrakno_sira
            -- İkincil anahtar sıra: aynı anda oluşturulmuş iki evrakta sıra çağrıdan çağrıya
            -- değişmesin (ORDER BY'ı belirsiz bırakmak listeyi her yenilemede karıştırır).
            ORDER BY siralama DESC, sip.sip_evrakno_sira DESC";
        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 60 };
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
        cmd.Parameters.AddWithValue("@baslangic", baslangic.Date);

        var liste = new List<MusteriTeklifDto>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            liste.Add(TeklifBasligiOku(reader));

        return liste;
    }

    /// <summary>
    /// Status tests run in order. All lines delivered gives "tamamlandi", delivered plus closed
    /// reaching the line count gives "kapandi", any approved line gives "siparise_dondu", and
    /// anything else is "bekliyor". Example: 5 lines with 3 delivered and 2 closed give "kapandi",
    /// while 5 lines with 1 delivered, none closed and 2 approved give "siparise_dondu".
    /// </summary>
    private static MusteriTeklifDto TeklifBasligiOku(SqlDataReader reader)
    {
        // A NULL counter reads as 0. With zero lines, only the approval test can move the status
        // off "bekliyor".
        int Tam(string ad) => reader[ad] != DBNull.Value ? Convert.ToInt32(reader[ad]) : 0;

        var satirSayisi = Tam("satirSayisi");
        var teslimEdilen = Tam("teslimEdilenSatir");
        var kapatilan = Tam("kapatilanSatir");
        var onaylanan = Tam("onaylananSatir");

        var durum = "bekliyor";
        if (satirSayisi > 0 && teslimEdilen >= satirSayisi)
            durum = "tamamlandi";
        else if (satirSayisi > 0 && teslimEdilen + kapatilan >= satirSayisi)
            durum = "kapandi";
        else if (onaylanan > 0)
            durum = "siparise_dondu";

        var seri = reader["seri"]?.ToString() ?? string.Empty;
        var sira = Tam("sira");
        // A NULL date becomes default(DateTime).
        var tarih = reader["tarih"] != DBNull.Value ? Convert.ToDateTime(reader["tarih"]) : default;

        return new MusteriTeklifDto(seri, sira, tarih, satirSayisi,
            SqlDataReaderExtensions.GetDecimalOrZero(reader, "genelToplam"), durum);
    }

    /// <summary>
    /// Reads the header first under the same visibility filters as the lines. A wrong seri or sira,
    /// or a document outside the user's set or center, returns null, and the line query never runs.
    /// A null seri is sent as SQL NULL, which equality never matches, so it also returns null.
    /// </summary>
    public async Task<MusteriTeklifKalemlerDto?> GetTeklifKalemlerimAsync(int kullaniciId, string seri, int sira, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        var baslikSql = @"
            SELECT" + TeklifBaslikKolonlari + @",
                -- Liste ucundaki tarih penceresi burada YOK, dolayısıyla 1899 sentinel'i
                -- elenmiyor: önce sip_tarih, sentinel ise sip_create_date denenir. Hiçbiri
                -- geçerli değilse ham değer döner (ekranda 30.12.1899 görünür) — bu, evrağı
                -- HİÇ açmamaktan iyidir; kalemler ve toplam yine doğrudur.
                CASE WHEN MIN(sip.sip_tarih) >= '1900-01-01' THEN MIN(sip.sip_tarih)
                     WHEN MIN(sip.sip_create_date) >= '1900-01-01' THEN MIN(sip.sip_create_date)
                     ELSE MIN(sip.sip_tarih) END                                            AS tarih
            FROM dbo.SIPARISLER sip
            WHERE sip.sip_evrakno_seri = @seri
              AND sip.sip_evrakno_sira = @sira
              AND sip.sip_iptal = 0
              AND sip.sip_hidden = 0
              AND sip.sip_musteri_kod IN (
" + KapsamKumesiSql + @"
              )
              -- SM süzgeci sahiplik kontrolünün PARÇASI: GR hesabında küme tek başına yetmez,
              -- aynı GR carisindeki BAŞKA bir merkezin evrakını da geçirirdi.
              AND " + MusteriSrmrkSuzgeci.Suzgec("sip.sip_musteri_kod", "sip.sip_cari_sormerk") + @"
              AND " + SiparisBelgeTipi.KosulFor("sip") + @"
            GROUP BY sip.sip_evrakno_seri, sip.sip_evrakno_sira";

        MusteriTeklifDto? baslik = null;
        using (var baslikCmd = new SqlCommand(baslikSql, conn) { CommandTimeout = 60 })
        {
            baslikCmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
            baslikCmd.Parameters.AddWithValue("@seri", (object?)seri ?? DBNull.Value);
            baslikCmd.Parameters.AddWithValue("@sira", sira);
            await using var r = await baslikCmd.ExecuteReaderAsync(ct);
            if (await r.ReadAsync(ct))
                baslik = TeklifBasligiOku(r);
        }

        if (baslik is null)
            return null;

        // Worked example for one line: tutar 100, discounts totalling 10 and miktar 3 give
        // birimFiyat (100 − 10) / 3 = 30. Tax 18 makes satirToplam 108, and a zero quantity gives
        // birimFiyat 0 without dividing.
        var kalemSql = @"
            SELECT
                sip.sip_stok_kod  AS stokKod,
                -- Stok kartı eşleşmiyorsa isim yerine kod (stok hareketleriyle aynı karar).
                ISNULL(NULLIF(LTRIM(RTRIM(sto.sto_isim)), ''), sip.sip_stok_kod) AS stokIsim,
                sip.sip_miktar    AS miktar,
                sto.sto_birim1_ad AS birim,
                -- NET birim fiyat = (brüt tutar − iskontolar) / miktar. sip_b_fiyat (BRÜT)
                -- KULLANILMAZ: ekranda tek fiyat kolonu var ve oraya brüt yazılsaydı müşteri
                -- satır toplamıyla tutmayan bir rakam görürdü. Kırılım istenirse brüt + kademeler
                -- AYRI alanlar olarak taşınmalı (fiyat ucundaki düzen: MusteriUrunFiyatDto),
                -- tek kolonun anlamı değiştirilerek değil.
                -- Miktar 0 ise bölme yok — Mikro'da miktarsız satır (yalnız açıklama) olabiliyor.
                CASE WHEN sip.sip_miktar > 0
                     THEN (sip.sip_tutar
                           - (ISNULL(sip.sip_iskonto_1, 0) + ISNULL(sip.sip_iskonto_2, 0) + ISNULL(sip.sip_iskonto_3, 0)
                              + ISNULL(sip.sip_iskonto_4, 0) + ISNULL(sip.sip_iskonto_5, 0) + ISNULL(sip.sip_iskonto_6, 0)))
                          / sip.sip_miktar
                     ELSE 0 END   AS birimFiyat,
                -- Satır toplamı KDV DAHİL — başlıktaki genelToplam ile AYNI tanım, böylece
                -- kalemlerin toplamı başlığın toplamına eşit çıkar. Bedeli: birimFiyat × miktar
                -- ≠ satirToplam (fark KDV). Aynı tuzak MusteriBekleyenSiparisDto.AcikTutar'da da var.
                sip.sip_tutar
                    - (ISNULL(sip.sip_iskonto_1, 0) + ISNULL(sip.sip_iskonto_2, 0) + ISNULL(sip.sip_iskonto_3, 0)
                       + ISNULL(sip.sip_iskonto_4, 0) + ISNULL(sip.sip_iskonto_5, 0) + ISNULL(sip.sip_iskonto_6, 0))
                    + ISNULL(sip.sip_vergi, 0) AS satirToplam
            FROM dbo.SIPARISLER sip
            LEFT JOIN dbo.STOKLAR sto ON sto.sto_kod = sip.sip_stok_kod
            WHERE sip.sip_evrakno_seri = @seri
              AND sip.sip_evrakno_sira = @sira
              AND sip.sip_iptal = 0
              AND sip.sip_hidden = 0
              AND sip.sip_musteri_kod IN (
" + KapsamKumesiSql + @"
              )
              AND " + MusteriSrmrkSuzgeci.Suzgec("sip.sip_musteri_kod", "sip.sip_cari_sormerk") + @"
              AND " + SiparisBelgeTipi.KosulFor("sip") + @"
            ORDER BY sip.sip_satirno";

        var satirlar = new List<MusteriTeklifKalemDto>();
        using (var kalemCmd = new SqlCommand(kalemSql, conn) { CommandTimeout = 60 })
        {
            kalemCmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
            kalemCmd.Parameters.AddWithValue("@seri", (object?)seri ?? DBNull.Value);
            kalemCmd.Parameters.AddWithValue("@sira", sira);
            await using var r = await kalemCmd.ExecuteReaderAsync(ct);

            // Local helper: a NULL column reads as 0.
            decimal Ondalik(string k) => r[k] != DBNull.Value ? Convert.ToDecimal(r[k]) : 0m;

            while (await r.ReadAsync(ct))
            {
                // Code, name and unit are trimmed, and a blank unit is passed as null.
                var stokKod = r["stokKod"]?.ToString()?.Trim() ?? string.Empty;
                var stokIsim = r["stokIsim"]?.ToString()?.Trim() ?? string.Empty;
                var miktar = Ondalik("miktar");
                var birim = r["birim"]?.ToString()?.Trim();
                satirlar.Add(new MusteriTeklifKalemDto(
                    stokKod,
                    stokIsim,
                    miktar,
                    string.IsNullOrEmpty(birim) ? null : birim,
                    Ondalik("birimFiyat"),
                    Ondalik("satirToplam")));
            }
        }

        return new MusteriTeklifKalemlerDto(baslik, satirlar);
    }

    /// <summary>
    /// Applies the same candidate rule as GetOdemeCarisiAsync without a selection. Both the "none"
    /// and the "ambiguous" outcome return null, so a caller cannot tell them apart.
    /// </summary>
    public async Task<string?> GetSiparisCarisiAsync(int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand(MusteriOdemeCarisi.SecenSorgu, conn);
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);

        var adaylar = new List<(string Kod, int Oncelik)>();
        await using (var reader = await cmd.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                adaylar.Add((
                    reader["cari_kod"]?.ToString() ?? string.Empty,
                    Convert.ToInt32(reader["oncelik"])));
            }
        }

        if (adaylar.Count == 0)
            return null;

        var ilk = adaylar[0];
        if (ilk.Oncelik != 0 && adaylar.Count > 1)
            return null;

        return ilk.Kod;
    }

    public async Task<IReadOnlyList<MusteriStokHareketDto>> GetStokHareketlerimAsync(int kullaniciId, DateTime baslangic, string? stokKod, int limit, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Caps how many rows come back: 0 becomes 1 and 5000 becomes 2000.
        var sinir = Math.Clamp(limit, 1, 2000);
        // The inner TOP with descending order keeps the newest rows. The outer ORDER BY puts those
        // rows back in ascending date, sira and line order. Sales-out rows must have evraktip 1 or
        // 4 and no return flag, while any row flagged as a return is included.
        var sql = @"
            SELECT
                x.guid, x.tarih, x.evrakTip, x.tip, x.seri, x.sira, x.belgeNo, x.aciklama,
                x.stokKod, x.stokIsim, x.miktar, x.birim, x.tutar, x.birimFiyat,
                x.iskonto1Oran, x.iskonto2Oran, x.iskonto3Oran, x.genelTutar, x.normalIade
            FROM (
                SELECT TOP (@limit)
                    CAST(sth.sth_Guid AS NVARCHAR(50)) AS guid,
                    sth.sth_tarih                      AS tarih,
                    sth.sth_evraktip                   AS evrakTip,
                    sth.sth_tip                        AS tip,
                    sth.sth_evrakno_seri               AS seri,
                    sth.sth_evrakno_sira               AS sira,
                    sth.sth_satirno                    AS satirNo,
                    sth.sth_belge_no                   AS belgeNo,
                    sth.sth_aciklama                   AS aciklama,
                    sth.sth_stok_kod                   AS stokKod,
                    -- Stok kartı silinmiş/eşleşmiyorsa isim yerine KOD basılır: boş bir satır
                    -- müşteriye ""ne aldığımı göremiyorum"" dedirtir, kod en azından aranabilir.
                    ISNULL(NULLIF(LTRIM(RTRIM(st.sto_isim)), ''), sth.sth_stok_kod) AS stokIsim,
                    sth.sth_miktar                     AS miktar,
                    st.sto_birim1_ad                   AS birim,
                    sth.sth_tutar                      AS tutar,
                    sth.sth_birimfiyat                 AS birimFiyat,
                    -- Kademeli iskonto oranları: her kademe BİR ÖNCEKİNİN düşüldüğü baz üzerinden
                    -- hesaplanır (Mikro mantığı). Eskiden formül StokRepository'den birebir
                    -- KOPYALANMIŞTI ve ikisi de ham çarpımı baz alıyordu; artık üretici ortak
                    -- (IskontoKademe) — iki ekranda farklı yüzde çıkması yapısal olarak imkânsız.
                    " + IskontoKademe.StokHareketYuzdeSql(0) + @"      AS iskonto1Oran,
                    " + IskontoKademe.StokHareketYuzdeSql(1) + @"      AS iskonto2Oran,
                    " + IskontoKademe.StokHareketYuzdeSql(2) + @"      AS iskonto3Oran,
                    -- ISNULL: tek bir iskonto NULL ise tüm genelTutar NULL'a düşüyordu (mali hata).
                    sth.sth_tutar - (ISNULL(sth.sth_iskonto1, 0) + ISNULL(sth.sth_iskonto2, 0) + ISNULL(sth.sth_iskonto3, 0)
                     + ISNULL(sth.sth_iskonto4, 0) + ISNULL(sth.sth_iskonto5, 0) + ISNULL(sth.sth_iskonto6, 0))
                     + ISNULL(sth.sth_vergi, 0)        AS genelTutar,
                    sth.sth_normal_iade                AS normalIade
                FROM dbo.STOK_HAREKETLERI sth
                LEFT JOIN dbo.STOKLAR st ON st.sto_kod = sth.sth_stok_kod
                WHERE sth.sth_iptal = 0
                  AND (
                        -- satış çıkışı (iade değil)
                        (sth.sth_tip = 1 AND sth.sth_evraktip IN (1, 4)
                         AND ISNULL(sth.sth_normal_iade, 0) = 0)
                        -- müşterinin iadesi (yön agnostik; küme zaten kendi carileri)
                     OR ISNULL(sth.sth_normal_iade, 0) = 1
                  )
                  AND sth.sth_tarih >= @baslangic
                  AND (@stokKod IS NULL OR sth.sth_stok_kod = @stokKod)
                  AND sth.sth_cari_kodu IN (
" + KapsamKumesiSql + @"
                  )
                  -- GR hesabı: yalnız kendi sorumluluk merkezinin hareketleri. Kolon adı burada
                  -- sth_cari_srm_merkezi — cha/sip tarafındakilerden FARKLI (bkz. süzgecin
                  -- dokümanındaki kolon tablosu).
                  AND " + MusteriSrmrkSuzgeci.Suzgec("sth.sth_cari_kodu", "sth.sth_cari_srm_merkezi") + @"
                ORDER BY sth.sth_tarih DESC, sth.sth_evrakno_sira DESC, sth.sth_satirno DESC
            ) x
            ORDER BY x.tarih ASC, x.sira ASC, x.satirNo ASC";
        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 60 };
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
        cmd.Parameters.AddWithValue("@baslangic", baslangic.Date);
        cmd.Parameters.AddWithValue("@limit", sinir);
        // A blank stock code is sent as NULL, so the "@stokKod IS NULL" branch disables that
        // filter. Otherwise the code is trimmed and matched exactly.
        cmd.Parameters.AddWithValue("@stokKod",
            !string.IsNullOrWhiteSpace(stokKod) ? stokKod.Trim() : DBNull.Value);

        var liste = new List<MusteriStokHareketDto>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        // Local helpers: NULL decimal and integer columns read as 0.
        decimal Ondalik(string k) => reader[k] != DBNull.Value ? Convert.ToDecimal(reader[k]) : 0m;
        int Tam(string k) => reader[k] != DBNull.Value ? Convert.ToInt32(reader[k]) : 0;

        while (await reader.ReadAsync(ct))
        {
            var guid = reader["guid"]?.ToString() ?? string.Empty;
            var tarih = Convert.ToDateTime(reader["tarih"]);
            var evrakTip = Tam("evrakTip");
            var tip = Tam("tip");
            var seri = reader["seri"]?.ToString();
            var sira = Tam("sira");
            var belgeNo = reader["belgeNo"]?.ToString();
            var aciklama = reader["aciklama"]?.ToString();
            var stokKodu = reader["stokKod"]?.ToString()?.Trim() ?? string.Empty;
            var stokIsim = reader["stokIsim"]?.ToString()?.Trim() ?? string.Empty;
            var miktar = Ondalik("miktar");
            var birim = reader["birim"]?.ToString()?.Trim();
            liste.Add(new MusteriStokHareketDto(
                guid,
                tarih,
                evrakTip,
                tip,
                seri,
                sira,
                belgeNo,
                aciklama,
                stokKodu,
                stokIsim,
                miktar,
                string.IsNullOrEmpty(birim) ? null : birim,
                Ondalik("tutar"),
                Ondalik("birimFiyat"),
                Ondalik("iskonto1Oran"),
                Ondalik("iskonto2Oran"),
                Ondalik("iskonto3Oran"),
                Ondalik("genelTutar"),
                Tam("normalIade") == 1));
        }

        return liste;
    }

    /// <summary>
    /// Reads one row and formats it as "count-checksum", for example "1520-98765", and returns
    /// "0-0" when there is no row. It leaves the reader after that row, so the caller can move on
    /// to the next result set.
    /// </summary>
    private static async Task<string> SurumOkuAsync(SqlDataReader reader, CancellationToken ct)
    {
        return await reader.ReadAsync(ct)
            ? $"{Convert.ToInt32(reader["satirSayisi"])}-{Convert.ToInt32(reader["ozet"])}"
            : "0-0";
    }

    /// <summary>
    /// Runs the version query alone. For unchanged data its string equals the version part
    /// GetUrunlerimAsync returns.
    /// </summary>
    public async Task<string> GetUrunlerimSurumAsync(CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand(UrunSurumSql, conn) { CommandTimeout = 30 };
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        return await SurumOkuAsync(reader, ct);
    }

    /// <summary>
    /// Sends the version query and the list query in one batch. The first result set is read as the
    /// version, then NextResultAsync moves to the active products ordered by name, then code. If
    /// the second result set is missing, the list stays empty.
    /// </summary>
    public async Task<MusteriUrunListeDto> GetUrunlerimAsync(CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand(UrunSurumSql + @"

            SELECT
                sto_kod             AS kod,
                sto_isim            AS isim,
                sto_birim1_ad       AS birim,
                sto_birim2_ad       AS birim2Ad,
                sto_birim2_katsayi  AS birim2Katsayi,
                sto_birim3_ad       AS birim3Ad,
                sto_birim3_katsayi  AS birim3Katsayi
            FROM dbo.STOKLAR
            WHERE sto_pasif_fl = 0
            ORDER BY sto_isim, sto_kod;", conn) { CommandTimeout = 60 };
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        var version = await SurumOkuAsync(reader, ct);
        var items = new List<MusteriUrunDto>();
        if (await reader.NextResultAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                var kod = reader["kod"]?.ToString()?.Trim() ?? string.Empty;
                var isim = reader["isim"]?.ToString()?.Trim() ?? string.Empty;
                // Unit names are trimmed and a blank one becomes null. The factors go through
                // BirimCarpani.
                var birim = reader["birim"]?.ToString()?.Trim();
                var birim2 = reader["birim2Ad"]?.ToString()?.Trim();
                var birim2Carpan = BirimCarpani(reader["birim2Katsayi"]);
                var birim3 = reader["birim3Ad"]?.ToString()?.Trim();
                items.Add(new MusteriUrunDto(
                    kod,
                    isim,
                    string.IsNullOrEmpty(birim) ? null : birim,
                    string.IsNullOrEmpty(birim2) ? null : birim2,
                    birim2Carpan,
                    string.IsNullOrEmpty(birim3) ? null : birim3,
                    BirimCarpani(reader["birim3Katsayi"])));
            }
        }

        return new MusteriUrunListeDto(version, items);
    }

    /// <summary>
    /// Turns the stored unit factor into the multiplier passed to the DTO. Negative values are
    /// negated, positive values are inverted, and zero or NULL give 0. Examples: −12 gives 12, 4
    /// gives 0.25 and 0 gives 0.
    /// </summary>
    private static decimal BirimCarpani(object? ham)
    {
        if (ham is null || ham == DBNull.Value)
            return 0m;

        var katsayi = Convert.ToDecimal(ham);
        if (katsayi < 0m)
            return -katsayi;
        if (katsayi > 0m)
            return 1m / katsayi;
        return 0m;
    }

    /// <summary>
    /// Maps DBNull, null and whitespace-only text to null. Any other value is converted with
    /// ToString and trimmed; the Oku helper in GetFirmaBilgilerimAsync reads through it.
    /// </summary>
    internal static string? MetinOku(object? deger)
    {
        if (deger == DBNull.Value)
            return null;
        var s = deger?.ToString()?.Trim();
        return string.IsNullOrEmpty(s) ? null : s;
    }
}
