/*
 * Reads cash-movement and closing rows from data readers by column position, and creates a receipt
 * with all its line items in one SQL batch. CreateAsync opens a connection, resolves the seller
 * code through MakbuzSaticiOkuyucu, asks BuildCreateSql for batch text whose per-item variables
 * and parameters carry the item's index, then binds one indexed parameter set per item. The batch
 * runs in one transaction: it takes one shared receipt number, reserves reference and journal
 * numbers under range locks, and per item writes a current-account movement, an optional
 * payment-order row, optional journal lines and a receipt row. It returns the first receipt row's
 * identity and the shared number.
 */
using System.Text;
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Pos;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Infrastructure.Repositories;

public sealed partial class TahsilatMakbuzRepository : ITahsilatMakbuzRepository
{
    /// <summary>
    /// Maps each row to a KasaHareketDto by ordinal, so the query behind cmd must return these
    /// twelve columns in exactly this order; columns 0, 2, 4 and 5 must be non-null or the typed
    /// getters throw.
    /// </summary>
    static async Task<IReadOnlyList<KasaHareketDto>> OkuHareketlerAsync(SqlCommand cmd, CancellationToken ct)
    {
        var list = new List<KasaHareketDto>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            list.Add(new KasaHareketDto
            {
                Tip = r.GetString(0),
                Id = Convert.ToInt64(r.GetValue(1)),
                Tarih = r.GetDateTime(2),
                Baslik = r.IsDBNull(3) ? "" : r.GetString(3),
                Tutar = r.GetDecimal(4),
                Yon = r.GetString(5),
                MakbuzTip = r.IsDBNull(6) ? null : r.GetInt32(6),
                Kategori = r.IsDBNull(7) ? null : r.GetString(7),
                CariUnvan = r.IsDBNull(8) ? null : r.GetString(8),
                SrmrkKodu = r.IsDBNull(9) ? null : r.GetString(9),
                CariKod = r.IsDBNull(10) ? null : r.GetString(10),
                Yontem = r.IsDBNull(11) ? null : r.GetString(11),
            });
        }
        return list;
    }

    /// <summary>
    /// Maps fifteen columns by position; only the two name columns may be NULL, and a NULL anywhere
    /// else makes its typed getter throw.
    /// </summary>
    static KapatmaOzetDto OkuKapatma(SqlDataReader r) => new()
    {
        Id = r.GetInt64(0),
        KullaniciId = r.GetInt32(1),
        KullaniciAdi = r.IsDBNull(2) ? null : r.GetString(2),
        KapatanId = r.GetInt32(3),
        KapatanAdi = r.IsDBNull(4) ? null : r.GetString(4),
        KapatmaT = r.GetDateTime(5),
        NakitToplam = r.GetDecimal(6),
        CekAdet = r.GetInt32(7),
        CekToplam = r.GetDecimal(8),
        SenetAdet = r.GetInt32(9),
        SenetToplam = r.GetDecimal(10),
        MasrafToplam = r.GetDecimal(11),
        NetNakit = r.GetDecimal(12),
        TeslimToplam = r.GetDecimal(13),
        DevirToplam = r.GetDecimal(14)
    };

    /// <summary>
    /// Tek işlemde atomik olarak: makbuz kesilir + Mikro cari/ödeme emirleri/muhasebe fişi
    /// kayıtları oluşturulur. Tüm kalemler ortak sıra numarasını kullanır.
    /// </summary>
    public async Task<(long InternalId, int Sira)> CreateAsync(MakbuzOlusturParam p, CancellationToken ct = default)
    {
        var kalemler = p.Kalemler;
        // A null or empty item list is rejected before any connection is opened.
        if (kalemler is null || kalemler.Count == 0)
            throw new ArgumentException("En az bir kalem gerekli.", nameof(p));

        // The SQL text depends on the item count and types, so it must be built from the same list
        // the parameter loop below walks, in the same order.
        var sql = BuildCreateSql(kalemler);

        // The same trimmed code feeds both the seller lookup and the @cariKod parameter, so both
        // see identical input.
        var cariKod = Kirp(p.CariKod, 40) ?? "";
        await using var conn = await factory.CreateOpenConnectionAsync(ct);

        // Karar seti (MakbuzSaticiKodu): carinin TEMSİLCİSİ → o yoksa KESENİN tek kodu
        // → kendi kodu → boş.
        var satici = await MakbuzSaticiOkuyucu.TahsilatIcinAsync(conn, cariKod, p.KullaniciId, ct);

        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 60 };
        cmd.Parameters.AddWithValue("@cariKod", cariKod);
        cmd.Parameters.AddWithValue("@cariUnvanIn", Kirp(p.CariUnvan, 120) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@srm", Kirp(p.SrmrkKodu, 25) ?? "");
        // Typed as NVarChar(25) explicitly rather than inferred, matching the batch's varchar
        // limits.
        cmd.Parameters.Add("@satici", System.Data.SqlDbType.NVarChar, 25).Value = satici;
        cmd.Parameters.AddWithValue("@kullaniciId", p.KullaniciId);
        cmd.Parameters.AddWithValue("@olusturanAdi", Kirp(p.KullaniciAdi, 64) ?? "");
        // A missing series throws here, after the connection is open; the using declarations still
        // dispose it.
        cmd.Parameters.AddWithValue("@seri", Kirp(p.Seri, 20) ?? throw new ArgumentException("Makbuz serisi boş (TahsilatMakbuz:Seri)."));
        // Yevmiye yazılsın mı: 0 → fiş sıra/yevmiye numaraları ayrılmaz (boşa kaybolma yok).
        cmd.Parameters.AddWithValue("@yevmiyeAcik", p.YevmiyeYaz ? 1 : 0);

        // Item i's parameters get the suffix _i, which is what each "Kalem i" block of the batch
        // refers to.
        for (var i = 0; i < kalemler.Count; i++)
        {
            var k = kalemler[i];
            cmd.Parameters.AddWithValue($"@cinsi_{i}", k.Tip);
            // Precision 18 and scale 2 are set explicitly so the amount reaches the batch as
            // decimal(18,2) instead of an inferred type.
            var pTutar = cmd.Parameters.Add($"@tutarDec_{i}", System.Data.SqlDbType.Decimal);
            pTutar.Precision = 18; pTutar.Scale = 2;
            pTutar.Value = k.Tutar;
            // Only the date part is sent; a missing due date goes as NULL and the batch falls back
            // to the current local time.
            cmd.Parameters.Add($"@vadeDate_{i}", System.Data.SqlDbType.DateTime).Value =
                k.Vade.HasValue ? k.Vade.Value.Date : DBNull.Value;
            cmd.Parameters.AddWithValue($"@aciklamaIn_{i}", Kirp(k.Aciklama, 127) ?? "");
            cmd.Parameters.AddWithValue($"@kasa_{i}", Kirp(k.KasaKod, 25) ?? "");
            cmd.Parameters.AddWithValue($"@kasaIsmi_{i}", Kirp(k.KasaAd, 64) ?? "");
            cmd.Parameters.AddWithValue($"@cekno_{i}", Kirp(k.CekSenetNo, 50) ?? "");
            cmd.Parameters.AddWithValue($"@banka_{i}", Kirp(k.Banka, 50) ?? "");
            cmd.Parameters.AddWithValue($"@sube_{i}", Kirp(k.Sube, 50) ?? "");
            // Çek sahibi boş ise ünvana düşecek; ek parametre gerekmez (repo ünvanı biliyor).
            cmd.Parameters.AddWithValue($"@borcluIn_{i}", Kirp(k.Borclu, 50) ?? "");
            cmd.Parameters.AddWithValue($"@kesideyeri_{i}", Kirp(k.Kesideyeri, 50) ?? "");
            cmd.Parameters.AddWithValue($"@vdaire_{i}", Kirp(k.VergiDairesi, 40) ?? "");
            cmd.Parameters.AddWithValue($"@sehir_{i}", Kirp(k.Sehir, 50) ?? "");
        }

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // If the batch returns no row, or NULL columns, the result defaults to (0, 0).
        long id = 0; int sira = 0;
        if (await reader.ReadAsync(ct))
        {
            // This is @repId, the identity of the first receipt row, because the batch keeps only
            // the first SCOPE_IDENTITY.
            id = reader.IsDBNull(0) ? 0 : Convert.ToInt64(reader.GetValue(0));
            sira = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
        }
        return (id, sira);
    }

    /// <summary>
    /// Tüm kalemleri tek batch'te üretir.
    /// </summary>
    private static string BuildCreateSql(IReadOnlyList<MakbuzKalemParam> kalemler)
    {
        // The column and value lists come as parallel pieces: movement, payment order, and the two
        // journal-line shapes.
        var (hareketColumns, hareketValues, odemeColumns, odemeValues,
            fisHBaseColumns, fisHBaseValues, fisHComputed) = KolonListeleri();

        // Type 1 is a cheque and type 2 a note; each flag decides whether that type's
        // reference-number scan is emitted at all.
        var hasCek    = kalemler.Any(k => k.Tip == 1);
        var hasSenet  = kalemler.Any(k => k.Tip == 2);

        var sb = new StringBuilder();
        // XACT_ABORT makes any runtime error roll back the whole transaction, so no item is
        // written without the others. The range locks on each MAX read are held until commit, so a
        // concurrent batch cannot take the same receipt, reference or journal number.
        sb.Append(@"
SET XACT_ABORT ON;
SET NOCOUNT ON;
BEGIN TRAN;

DECLARE @cari nvarchar(40) = @cariKod;
DECLARE @now datetime = DATEADD(HOUR, 3, SYSUTCDATETIME());          -- Mikro yerel TR (UTC+3)
DECLARE @gun datetime = CAST(CAST(@now AS date) AS datetime);

DECLARE @mu smallint;
SELECT @mu = mikro_kullanici_no FROM APP_KULLANICILAR WHERE id = @kullaniciId;
SET @mu = ISNULL(@mu, 0);

-- cha_satici_kodu = @satici PARAMETRESİ, burada KARAR VERİLMEZ: C# TEK kuraldan çözdü
-- (MakbuzSaticiKodu — carinin temsilcisi; yoksa KESENİN tek kodu / kendi kodu; yoksa boş).
-- ⚠ Eski 'istekteki plasiyer, CSV ise ilk token' dalını geri getirme: yöneticinin CSV'si
-- makbuzu ve primini listenin İLK plasiyerine yazıyordu (denetim madde 49, 28.09.2026).

SET @srm = LEFT(ISNULL(LTRIM(RTRIM(@srm)), N''), 25);

-- Cari ünvan + muhasebe kod (GL cari bacağı + borçlu fallback)
DECLARE @cariMuh nvarchar(25) = N'', @cariUnvan nvarchar(80) = N'';
SELECT @cariMuh = LEFT(COALESCE(NULLIF(LTRIM(RTRIM(cari_muh_kod)), N''), cari_kod), 25),
       @cariUnvan = LEFT(LTRIM(RTRIM(ISNULL(cari_unvan1, N'') +
           CASE WHEN LTRIM(RTRIM(ISNULL(cari_unvan2, N''))) NOT IN (N'', N'-') THEN N' - ' + cari_unvan2 ELSE N'' END)), 80)
FROM CARI_HESAPLAR WHERE cari_kod = @cari;
SET @cariMuh = ISNULL(@cariMuh, N''); SET @cariUnvan = ISNULL(@cariUnvan, N'');

-- Sıra: seri (TM) + evrak_tip=1; tüm kalemler ORTAK tek sıra (UPDLOCK/HOLDLOCK ile yarış önlenir)
DECLARE @sira int;
SELECT @sira = ISNULL(MAX(cha_evrakno_sira), 0) + 1
FROM CARI_HESAP_HAREKETLERI WITH (UPDLOCK, HOLDLOCK)
WHERE cha_evrakno_seri = @seri AND cha_evrak_tip = 1;

DECLARE @maliyil int = YEAR(@gun);
DECLARE @fisGun datetime = @gun;            -- kesimde fiş günü = makbuz günü (bkz. KolonListeleri)
DECLARE @tarihStr nvarchar(10) = CONVERT(nvarchar(10), @gun, 104);

-- trefno tabanı: çek→MC, senet→MS (Mikro ile uyumlu MC/MS-YYYY-NNNNNNNN). Mikro çek ile
-- senedi AYRI dizilerle numaraladığı için tip bazlı ayrı yıllık MAX alınır, kalem başına +1.
DECLARE @yilStr nvarchar(4) = CAST(YEAR(@now) AS nvarchar(4));
DECLARE @refMaxC int = 0;   -- müşteri çeki  (MC)
DECLARE @refMaxS int = 0;   -- müşteri senedi (MS)
");
        // Position 9 with length 8 picks the numeric tail of a reference such as MC-YYYY-00000012,
        // giving 12; with no match the maximum stays 0.
        if (hasCek)
            sb.Append(@"SELECT @refMaxC = ISNULL(MAX(TRY_CAST(SUBSTRING(cha_trefno, 9, 8) AS int)), 0)
FROM CARI_HESAP_HAREKETLERI WITH (UPDLOCK, HOLDLOCK)
WHERE cha_trefno LIKE N'MC-' + @yilStr + N'-________';
");
        if (hasSenet)
            sb.Append(@"SELECT @refMaxS = ISNULL(MAX(TRY_CAST(SUBSTRING(cha_trefno, 9, 8) AS int)), 0)
FROM CARI_HESAP_HAREKETLERI WITH (UPDLOCK, HOLDLOCK)
WHERE cha_trefno LIKE N'MS-' + @yilStr + N'-________';
");

        // Journal numbers are reserved once for the whole receipt, and only when the account has a
        // ledger code and yevmiyeAcik is 1; otherwise they stay 0 and every journal insert is
        // skipped.
        sb.Append(@"
-- Muhasebe fişi: cariMuh varsa TEK fiş ayrılır (tüm kalem bacakları aynı fişte, satır no sırayla).
-- @yevmiyeAcik = 0 ise (genel muhasebe dışı 'X' serisi) fiş sıra/yevmiye no HİÇ ayrılmaz — boşa
-- yevmiye numarası yakılmaz ve aşağıdaki INSERT'ler de atlanır.
DECLARE @cariYevYaz bit = CASE WHEN @cariMuh <> N'' AND @yevmiyeAcik = 1 THEN 1 ELSE 0 END;
DECLARE @fisSira int = 0, @yevmiye int = 0;
IF @cariYevYaz = 1
BEGIN
    SELECT @fisSira = ISNULL(MAX(fis_sira_no), 0) + 1    FROM MUHASEBE_FISLERI WITH (UPDLOCK, HOLDLOCK) WHERE fis_tarih = @gun;
    SELECT @yevmiye = ISNULL(MAX(fis_yevmiye_no), 0) + 1 FROM MUHASEBE_FISLERI WITH (UPDLOCK, HOLDLOCK) WHERE fis_maliyil = @maliyil AND fis_firmano = 0;
END;

DECLARE @repId bigint = NULL;
");

        // Per-type counters in C# give each cheque or note its own offset: with a current maximum
        // of 5, two cheques get 6 and 7, padded to eight digits as 00000006 and 00000007.
        var cekSrm = 0;
        var senSrm = 0;
        for (var i = 0; i < kalemler.Count; i++)
        {
            var k = kalemler[i];
            // The counter is pre-incremented only in its own branch, so notes do not consume
            // cheque numbers; any other type gets an empty reference.
            var refExpr = k.Tip switch
            {
                2 => $"N'MS-' + @yilStr + N'-' + RIGHT(N'00000000' + CAST(@refMaxS + {++senSrm} AS nvarchar(8)), 8)",
                1 => $"N'MC-' + @yilStr + N'-' + RIGHT(N'00000000' + CAST(@refMaxC + {++cekSrm} AS nvarchar(8)), 8)",
                _ => "N''",
            };

            // Each item declares its own _i variables: the due date as a yyyymmdd integer
            // (year*10000 + month*100 + day), the amount as float, a debtor that falls back to the
            // account title, and an upper-cased description. Journal lines i*2 and i*2+1 keep rows
            // unique within the single voucher, for example rows 4 and 5 for item 2. Payment
            // orders are written only for types 1 and 2, and journal lines only when both ledger
            // codes are present and journal writing is on.
            sb.Append($@"
-- ===== Kalem {i} =====
DECLARE @vadeGun_{i} datetime = ISNULL(@vadeDate_{i}, @now);
DECLARE @vade_{i} int = YEAR(@vadeGun_{i}) * 10000 + MONTH(@vadeGun_{i}) * 100 + DAY(@vadeGun_{i});
DECLARE @tutar_{i} float = @tutarDec_{i};
DECLARE @sckYaz_{i} bit = CASE WHEN @cinsi_{i} IN (1, 2) THEN 1 ELSE 0 END;
DECLARE @scktip_{i} int = CASE WHEN @cinsi_{i} = 2 THEN 1 ELSE 0 END;       -- çek=0, senet=1
DECLARE @sckimza_{i} int = CASE WHEN @cinsi_{i} = 1 THEN 1 ELSE 0 END;      -- çekte imza=1
DECLARE @duzenTarih_{i} datetime = CASE WHEN @cinsi_{i} = 2 THEN @gun ELSE CAST('18991230' AS datetime) END;
DECLARE @guid_{i} uniqueidentifier = NEWID();
DECLARE @sckguid_{i} uniqueidentifier = NEWID();
DECLARE @yevGuidCari_{i} uniqueidentifier = NEWID();
DECLARE @yevGuidBanka_{i} uniqueidentifier = NEWID();
DECLARE @trefno_{i} nvarchar(40) = {refExpr};
DECLARE @borclu_{i} nvarchar(50) = LEFT(ISNULL(NULLIF(LTRIM(RTRIM(@borcluIn_{i})), N''), @cariUnvan), 50);
DECLARE @aciklama_{i} nvarchar(127) = LEFT(UPPER(LTRIM(RTRIM(ISNULL(@aciklamaIn_{i}, N''))) COLLATE Turkish_CI_AS), 127);
DECLARE @bankaMuh_{i} nvarchar(25) = LEFT(LTRIM(RTRIM(ISNULL(@kasa_{i}, N''))), 25);
DECLARE @banIsmi_{i} nvarchar(64) = LEFT(LTRIM(RTRIM(ISNULL(@kasaIsmi_{i}, N''))), 64);
DECLARE @yevmiyeYaz_{i} bit = CASE WHEN @cariMuh <> N'' AND @bankaMuh_{i} <> N'' AND @yevmiyeAcik = 1 THEN 1 ELSE 0 END;
DECLARE @satirNo_{i} int = {i};
DECLARE @fisSatirCari_{i} int = {i * 2};
DECLARE @fisSatirBanka_{i} int = {i * 2 + 1};
DECLARE @aciklamaCari_{i}  nvarchar(127) = LEFT(N'Tah.mak. : ' + @seri + N'-' + CAST(@sira AS nvarchar(10)) + N'/' + @tarihStr + N'/' + @aciklama_{i} + N'/- ' + @cariUnvan, 127);
DECLARE @aciklamaBanka_{i} nvarchar(127) = LEFT(N'Tah.mak. : ' + @seri + N'-' + CAST(@sira AS nvarchar(10)) + N'/' + @tarihStr + N'/' + @aciklama_{i} + N'/' + @banIsmi_{i} + N'/' + @cariUnvan, 127);

INSERT INTO CARI_HESAP_HAREKETLERI ({hareketColumns})
VALUES ({Suffix(hareketValues, i)});

IF @sckYaz_{i} = 1
    INSERT INTO ODEME_EMIRLERI ({odemeColumns})
    VALUES ({Suffix(odemeValues, i)});

IF @yevmiyeYaz_{i} = 1
    INSERT INTO MUHASEBE_FISLERI ({fisHBaseColumns})
    VALUES ({Suffix(fisHBaseValues, i)}),
           ({Suffix(fisHComputed, i)});
");

            // Every item also gets an application receipt row with the shared series and number,
            // status KESILDI and delivery status BEKLIYOR; empty strings are stored as NULL, and
            // the incoming title wins over the account title when given.
            sb.Append($@"
INSERT INTO dbo.APP_TAHSILAT_MAKBUZ
    (makbuz_tip, cari_kod, cari_unvan, srmrk_kodu, satici_kodu, tutar, aciklama, vade,
     cek_senet_no, banka, sube, borclu, kesideyeri,
     cha_seri, cha_sira, cha_guid, cha_trefno, durum, olusturan_id, olusturan_adi, teslim_durumu)
VALUES
    (@cinsi_{i}, @cari, LEFT(COALESCE(NULLIF(@cariUnvanIn, N''), @cariUnvan), 120), NULLIF(@srm, N''), NULLIF(@satici, N''),
     @tutarDec_{i}, NULLIF(@aciklamaIn_{i}, N''), @vadeDate_{i},
     NULLIF(@cekno_{i}, N''), NULLIF(@banka_{i}, N''), NULLIF(@sube_{i}, N''), NULLIF(@borclu_{i}, N''), NULLIF(@kesideyeri_{i}, N''),
     @seri, @sira, @guid_{i}, NULLIF(@trefno_{i}, N''), N'KESILDI', @kullaniciId, NULLIF(@olusturanAdi, N''), N'BEKLIYOR');

IF @repId IS NULL SET @repId = CAST(SCOPE_IDENTITY() AS bigint);
");
        }

        // The result row is selected after COMMIT, so CreateAsync reads it only once every item
        // has been written.
        sb.Append(@"
COMMIT TRAN;
SELECT @repId AS id, @sira AS sira;");
        return sb.ToString();
    }
}
