/*
 * Reads and writes the SQL Server data behind the notification engine. It lists the active
 * recipient users with their cleaned representative codes. It counts invoices per seller code that
 * are still in the pricing flow. It lists collection receipts that no app record or transferred
 * payment accounts for. It reads and upserts per-user pricing notification stamps and marks each
 * receipt × user pair as notified. Every public method opens its own connection through the
 * factory and disposes the connection, command and reader with await using, and every command uses
 * the same ZamanAsimi timeout.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Bildirim motorunun alıcı sorgusu. Mevcut SQL desenine uygun: elle
/// parametreli, idempotensi tablo üzerinde, bağlantı sızıntısı yok.
/// </summary>
public class PlasiyerBildirimRepository : IPlasiyerBildirimRepository
{
    /// <summary>Bildirim alan roller.</summary>
    internal static readonly IReadOnlyList<string> AliciRolleri = new[] { "plasiyer" };

    /// <summary>
    /// Only a source of new connections; no connection is kept on the instance, so calls do not
    /// share connection state.
    /// </summary>
    private readonly SqlConnectionFactory connectionFactory;

    // Tüm bildirim sorgularının komut zaman aşımı — tek sabit.
    private const int ZamanAsimi = 60;

    public PlasiyerBildirimRepository(SqlConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }

    /// <summary>
    /// <see cref="AktifPlasiyerlerAsync"/>'in SQL'ini bağlantısız kurar: temsilci
    /// kodu dolu, aktif ve salt-okunur demo hesabı olmayan alıcı rollü kullanıcılar.
    /// </summary>
    internal static SqlCommand AktifPlasiyerlerKomutu()
    {
        var cmd = new SqlCommand { CommandTimeout = ZamanAsimi };
        // The returned text is spliced between the IN parentheses below, so only parameter
        // placeholders, not role values, enter the SQL text; the role list currently has a single
        // entry.
        string roller = cmd.AddInParameters("@rol", AliciRolleri);
        // The ad column trims ad_soyad and turns an empty result into NULL so ISNULL falls back to
        // kullanici_adi. For example, an ad_soyad of three spaces yields the user name instead.
        // The last condition drops NULL and blank codes before they reach C#.
        cmd.CommandText = @"
            SELECT id, ISNULL(NULLIF(LTRIM(RTRIM(ad_soyad)), N''), kullanici_adi) AS ad, temsilci_kodu
            FROM dbo.APP_KULLANICILAR
            WHERE aktif = 1
              AND rol IN (" + roller + @")
              AND demo_salt_okunur = 0
              AND LTRIM(RTRIM(ISNULL(temsilci_kodu, N''))) <> N'';";
        // The command comes back without a connection, so the caller must set Connection before
        // executing it.
        return cmd;
    }

    public async Task<IReadOnlyList<BildirimPlasiyeri>> AktifPlasiyerlerAsync(CancellationToken ct = default)
    {
        await using var conn = await connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = AktifPlasiyerlerKomutu();
        cmd.Connection = conn;

        var liste = new List<BildirimPlasiyeri>();
        // Column ordinals 0, 1 and 2 follow the SELECT order id, ad, temsilci_kodu.
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // A code text such as ", ," passes the SQL blank check but yields an empty list here,
            // so the next line drops that user.
            var kodlar = KodlariAyikla(reader.GetString(2));
            if (kodlar.Count == 0) continue; // kod yoksa alıcı yok — atlanır
            liste.Add(new BildirimPlasiyeri(reader.GetInt32(0), reader.GetString(1), kodlar));
        }
        return liste;
    }

    /// <summary>
    /// Null becomes an empty list. For example, " K02, r006,R006,," gives ["K02", "r006"]: pieces
    /// are trimmed, empty pieces removed, and Distinct keeps the first spelling of a
    /// case-insensitive duplicate.
    /// </summary>
    private static List<string> KodlariAyikla(string csv)
    {
        // Mikro formatı "K02,R006" — boşluk/büyük-küçük duyarsız teke indir.
        return (csv ?? string.Empty)
            .Split(',')
            .Select(k => k.Trim())
            .Where(k => k.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Satıcı koduna göre, @baslangic tarihinden bu yana fiyatlama
    /// durumu bekleyen/fiyatlanmış/onaylanmış fatura adetleri.</summary>
    public async Task<IReadOnlyDictionary<string, int>> SaticiBazliBekleyenSayilariAsync(
        DateTime baslangic, CancellationToken ct = default)
    {
        await using var conn = await connectionFactory.CreateOpenConnectionAsync(ct);

        // Only the shared filter text from IrsaliyeFiyatlamaRepository is interpolated; the date
        // goes in as a parameter. An invoice with no pricing row has a NULL durum after the LEFT
        // JOIN and is counted as FIYAT_BEKLIYOR. Rows are grouped by the trimmed seller code.
        string sql = $@"
            SELECT LTRIM(RTRIM(cha.cha_satici_kodu)) AS satici, COUNT(*) AS adet
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            LEFT JOIN dbo.APP_IRSALIYE_FIYATLAMA f ON f.fatura_guid = cha.cha_Guid
            WHERE {IrsaliyeFiyatlamaRepository.FaturaBaslikFiltre}
              AND cha.cha_tarihi >= @baslangic
              AND ISNULL(f.durum, N'FIYAT_BEKLIYOR') IN (N'FIYAT_BEKLIYOR', N'FIYATLANDI', N'ONAYLANDI')
              AND LTRIM(RTRIM(ISNULL(cha.cha_satici_kodu, N''))) <> N''
            GROUP BY LTRIM(RTRIM(cha.cha_satici_kodu));";

        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = ZamanAsimi };
        // .Date drops the time part, so a value of 14:30 on some day counts invoices from midnight
        // of that day.
        cmd.Parameters.AddWithValue("@baslangic", baslangic.Date);

        // The SQL groups codes under the database collation, so "K02" and "k02" can arrive as
        // separate rows; this comparer folds them into one key.
        var sonuc = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var satici = reader.GetString(0);
            // For example, rows ("K02", 3) then ("k02", 2) give {"K02": 5}; the key keeps the
            // first spelling seen.
            int adet = reader.GetInt32(1);
            // Büyük-küçük harf farkı olan aynı kod tek kişi — toplanır.
            sonuc[satici] = sonuc.TryGetValue(satici, out var o) ? o + adet : adet;
        }
        return sonuc;
    }

    /// <summary>
    /// Loads the whole stamp table keyed by user id, with no filter.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, FiyatlamaBildirimDamgasi>> FiyatlamaDamgalariAsync(
        CancellationToken ct = default)
    {
        await using var conn = await connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(
            "SELECT kullanici_id, son_sayi, son_hatirlatma_gun FROM dbo.APP_FIYATLAMA_BILDIRIM;",
            conn)
        { CommandTimeout = ZamanAsimi };

        var sonuc = new Dictionary<int, FiyatlamaBildirimDamgasi>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            int kullaniciId = reader.GetInt32(0);
            // A NULL reminder day becomes null, and a date value loses its time part through
            // DateOnly. Because the indexer is used, a repeated user id keeps its last row.
            sonuc[kullaniciId] = new FiyatlamaBildirimDamgasi(
                kullaniciId,
                reader.GetInt32(1),
                reader.IsDBNull(2)
                    ? null
                    : DateOnly.FromDateTime(reader.GetDateTime(2)));
        }
        return sonuc;
    }

    public async Task FiyatlamaDamgasiYazAsync(FiyatlamaBildirimDamgasi damga, bool gonderimYapildi, CancellationToken ct = default)
    {
        await using var conn = await connectionFactory.CreateOpenConnectionAsync(ct);
        // The UPDATE runs first, and @@ROWCOUNT = 0 means the user has no row yet, so an INSERT
        // follows. The count and reminder day are always overwritten. son_gonderim_t moves to the
        // current UTC time only when a send happened; otherwise it keeps its value, or starts as
        // NULL on insert.
        const string sql = @"
            UPDATE dbo.APP_FIYATLAMA_BILDIRIM
               SET son_sayi = @sayi,
                   son_hatirlatma_gun = @gun,
                   son_gonderim_t = CASE WHEN @gonderildi = 1 THEN SYSUTCDATETIME() ELSE son_gonderim_t END
             WHERE kullanici_id = @u;
            IF @@ROWCOUNT = 0
                INSERT INTO dbo.APP_FIYATLAMA_BILDIRIM (kullanici_id, son_sayi, son_gonderim_t, son_hatirlatma_gun)
                VALUES (@u, @sayi, CASE WHEN @gonderildi = 1 THEN SYSUTCDATETIME() ELSE NULL END, @gun);";
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = ZamanAsimi };
        cmd.Parameters.AddWithValue("@u", damga.KullaniciId);
        cmd.Parameters.AddWithValue("@sayi", damga.SonSayi);
        // The flag is sent as 1 or 0 to match the @gonderildi = 1 checks in the SQL.
        cmd.Parameters.AddWithValue("@gonderildi", gonderimYapildi ? 1 : 0);
        // A DateOnly becomes midnight of that day. A missing day is sent as DBNull, because a
        // plain null parameter value is not sent as SQL NULL.
        cmd.Parameters.AddWithValue("@gun", damga.SonHatirlatmaGun?.ToDateTime(TimeOnly.MinValue) ?? (object)DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>@esik sonrasında oluşmuş, uygulamanın makbuz kaydıyla ya da Mikro'ya
    /// aktarılmış bir ödeme işlemiyle eşleşmeyen tahsilat makbuzlarının özetleri.
    /// Bölünmüş makbuz satırları tek özet olarak toplanır.</summary>
    public async Task<IReadOnlyList<MikroMakbuzOzeti>> BildirilmemisMikroMakbuzlariAsync(
        DateTime olusmaEsigi, CancellationToken ct = default)
    {
        await using var conn = await connectionFactory.CreateOpenConnectionAsync(ct);
        // İki bağımsız NOT EXISTS: uygulamanın makbuz kaydı ve aktarılmış ödeme
        // işlemi ikisi de istisna.
        const string sql = @"
            SELECT  cha.cha_Guid                                   AS cha_guid,
                    cha.cha_evrakno_seri                           AS seri,
                    cha.cha_evrakno_sira                           AS sira,
                    cha.cha_kod                                    AS cari_kod,
                    COALESCE(
                        NULLIF(LTRIM(RTRIM(sm.som_isim)), N''),
                        NULLIF(LTRIM(RTRIM(c.cari_unvan1)), N''),
                        cha.cha_kod)                               AS baslik,
                    COALESCE(
                        NULLIF(LTRIM(RTRIM(cha.cha_satici_kodu)), N''),
                        NULLIF(LTRIM(RTRIM(c.cari_temsilci_kodu)), N''))
                                                                   AS satici,
                    t.toplam                                       AS tutar,
                    CASE WHEN t.min_cins = t.max_cins THEN t.min_cins ELSE NULL END AS tek_cins,
                    cha.cha_create_date                            AS olusma
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            LEFT JOIN dbo.CARI_HESAPLAR c
                   ON c.cari_kod = cha.cha_kod
            OUTER APPLY (
                SELECT TOP (1) s.som_isim
                FROM dbo.SORUMLULUK_MERKEZLERI s
                WHERE s.som_iptal = 0 AND s.som_hidden = 0
                  AND s.som_kod = cha.cha_srmrkkodu
                  AND LTRIM(RTRIM(ISNULL(cha.cha_srmrkkodu, N''))) <> N''
            ) sm
            CROSS APPLY (
                SELECT SUM(k.cha_meblag) AS toplam,
                       MIN(CAST(k.cha_cinsi AS int)) AS min_cins,
                       MAX(CAST(k.cha_cinsi AS int)) AS max_cins
                FROM dbo.CARI_HESAP_HAREKETLERI k
                WHERE k.cha_iptal = 0
                  AND k.cha_evrak_tip = 1
                  AND k.cha_kod = cha.cha_kod
                  AND k.cha_evrakno_sira = cha.cha_evrakno_sira
                  AND ISNULL(k.cha_evrakno_seri, N'') = ISNULL(cha.cha_evrakno_seri, N'')
            ) t
            WHERE cha.cha_iptal = 0
              AND cha.cha_evrak_tip = 1
              AND cha.cha_satir_no = 0
              AND cha.cha_create_date >= @esik
              AND NOT EXISTS (
                    SELECT 1 FROM dbo.APP_TAHSILAT_MAKBUZ m
                    WHERE m.cha_seri = cha.cha_evrakno_seri
                      AND m.cha_sira = cha.cha_evrakno_sira)
              AND NOT EXISTS (
                    SELECT 1 FROM dbo.ODEME_ISLEMLERI o
                    WHERE o.mikro_aktarildi = 1
                      AND o.mikro_makbuz_seri = cha.cha_evrakno_seri
                      AND o.mikro_makbuz_no = cha.cha_evrakno_sira)
            ORDER BY cha.cha_create_date;";

        // Only header rows (cha_satir_no = 0) are returned. The CROSS APPLY sums every
        // non-cancelled type 1 line with the same cari code, sequence and series, treating a NULL
        // series as empty, so a split receipt yields one total. tek_cins holds the cins only when
        // all lines share it, and is NULL otherwise. baslik falls back from the responsibility
        // centre name to the account title, then to the account code. satici falls back from the
        // movement's seller code to the account's representative code. Results are ordered oldest
        // first.
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = ZamanAsimi };
        // Unlike the pricing count, the threshold keeps its time part.
        cmd.Parameters.AddWithValue("@esik", olusmaEsigi);

        var liste = new List<MikroMakbuzOzeti>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // tutar is read as a double and converted to decimal, and a NULL total becomes 0. The
            // series, codes and title are trimmed on read.
            liste.Add(new MikroMakbuzOzeti(
                ChaGuid: reader.GetGuid(0),
                Seri: reader.IsDBNull(1) ? null : reader.GetString(1).Trim(),
                Sira: reader.GetInt32(2),
                CariKod: reader.GetString(3).Trim(),
                Baslik: reader.GetString(4).Trim(),
                SaticiKodu: reader.IsDBNull(5) ? null : reader.GetString(5).Trim(),
                Tutar: reader.IsDBNull(6) ? 0m : Convert.ToDecimal(reader.GetDouble(6)),
                TekCinsi: reader.IsDBNull(7) ? (int?)null : reader.GetInt32(7),
                OlusmaT: reader.GetDateTime(8)));
        }
        return liste;
    }

    /// <summary>APP_MAKBUZ_BILDIRIM tablosunda hiç kayıt yoksa true döner
    /// (ilk çalıştırma).</summary>
    public async Task<bool> MakbuzGunluguBosMuAsync(CancellationToken ct = default)
    {
        await using var conn = await connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(
            "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.APP_MAKBUZ_BILDIRIM) THEN 0 ELSE 1 END;",
            conn)
        { CommandTimeout = ZamanAsimi };
        object? s = await cmd.ExecuteScalarAsync(ct);
        // Only a scalar of 1 (no rows) returns true; a null or DBNull scalar returns false.
        return s is not null and not DBNull && Convert.ToInt32(s) == 1;
    }

    /// <summary>
    /// Makbuzun plasiyere bildirildiğini işaretler. İdempotent: aynı belge ×
    /// kullanıcı çifti zaten varsa eklenmez. Dönüş: satır gerçekten eklendiyse true.
    /// </summary>
    public async Task<bool> MakbuzBildirimiIsaretleAsync(
        Guid chaGuid, int kullaniciId, string? seri, int sira, CancellationToken ct = default)
    {
        await using var conn = await connectionFactory.CreateOpenConnectionAsync(ct);
        // The pair (cha_guid, kullanici_id) is inserted only when absent, so repeated calls for
        // the same receipt and user add nothing.
        const string sql = @"
            IF NOT EXISTS (SELECT 1 FROM dbo.APP_MAKBUZ_BILDIRIM WHERE cha_guid = @g AND kullanici_id = @u)
                INSERT INTO dbo.APP_MAKBUZ_BILDIRIM (cha_guid, kullanici_id, seri, sira)
                VALUES (@g, @u, @seri, @sira);";
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = ZamanAsimi };
        cmd.Parameters.AddWithValue("@g", chaGuid);
        cmd.Parameters.AddWithValue("@u", kullaniciId);
        cmd.Parameters.AddWithValue("@seri", (object?)seri ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@sira", sira);
        // Another call can insert the same pair between the EXISTS check and the INSERT. If a
        // unique key covers the pair, SQL Server reports this as error 2601 or 2627, which is
        // treated the same as an existing row.
        try
        {
            // When the INSERT is skipped, the reported count is not positive, so the method
            // returns false.
            return await cmd.ExecuteNonQueryAsync(ct) > 0;
        }
        catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
        {
            // Eşzamanlı çalıştırmada aynı satırı diğer çağrı ekledi.
            return false;
        }
    }
}
