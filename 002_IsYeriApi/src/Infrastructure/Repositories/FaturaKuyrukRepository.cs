/*
 * Keeps the rows of the background GİB send queue in APP_FATURA_GONDERIM_KUYRUK and the single
 * settings row (id 1) in APP_FATURA_GONDERIM_AYAR. Each method opens its own connection from the
 * factory, runs one parameterised SQL batch and disposes everything. State changes are guarded in
 * the SQL WHERE clauses, so a call made against a row in the wrong state changes nothing.
 * Row-returning queries share the SatirSel column list, and Oku maps those columns by name, so the
 * two must change together. Reads, the UUID write and the run stamp turn a SqlException into an
 * empty, false or null result, while the other state-changing calls let SQL errors reach the
 * caller; cancellation always propagates.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Arka plan GİB kuyruğunun veri erişimi. Geçiş kuralları SQL'in kendisindedir.
/// </summary>
public class FaturaKuyrukRepository : IFaturaKuyrukRepository
{
    /// <summary>
    /// No connection is held between calls: every method asks this factory for a freshly opened
    /// connection and disposes it before returning.
    /// </summary>
    private readonly SqlConnectionFactory _connectionFactory;

    public FaturaKuyrukRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>Tüm listeleyici/rapor sorgularının ortak SELECT kolonu.</summary>
    private const string SatirSel = @"
    k.id, k.seri, k.sira, k.durum, k.bekleme_nedeni, k.deneme_sayisi,
    k.fatura_t, k.cari_kod, k.cari_unvan, k.gonderim_t, k.gib_no, k.son_hata,
    k.sira_alan_ad, k.sira_t, k.son_deneme_t,
    CASE WHEN k.durum <> N'SIRADA' THEN NULL ELSE
        (SELECT COUNT(*) + 1
           FROM dbo.APP_FATURA_GONDERIM_KUYRUK o
          WHERE o.seri = k.seri AND o.durum = N'SIRADA' AND o.sira < k.sira)
    END AS sira_no";

    /// <summary>
    /// Maps one row by column name, so each query read through it must return all SatirSel columns,
    /// including sira_no. sira_no is the 1-based position of a SIRADA row among the SIRADA rows of
    /// the same seri, ordered by sira. For example, SIRADA rows with sira 5, 8 and 12 give row 12
    /// the number 3 (two smaller rows plus one). Rows in any other state get NULL, which is read
    /// here as null. Seri, Durum and the code, name and number fields are trimmed, while
    /// BeklemeNedeni and SonHata are kept as stored.
    /// </summary>
    private static FaturaKuyrukSatiri Oku(SqlDataReader r) => new(
        Id: Convert.ToInt64(r["id"]),
        Seri: r["seri"]?.ToString()?.Trim() ?? string.Empty,
        Sira: Convert.ToInt32(r["sira"]),
        Durum: r["durum"]?.ToString()?.Trim() ?? string.Empty,
        BeklemeNedeni: r["bekleme_nedeni"] == DBNull.Value ? null : r["bekleme_nedeni"]?.ToString(),
        DenemeSayisi: Convert.ToInt32(r["deneme_sayisi"]),
        FaturaTarihi: r["fatura_t"] == DBNull.Value ? null : Convert.ToDateTime(r["fatura_t"]),
        CariKod: r["cari_kod"] == DBNull.Value ? null : r["cari_kod"]?.ToString()?.Trim(),
        CariUnvan: r["cari_unvan"] == DBNull.Value ? null : r["cari_unvan"]?.ToString()?.Trim(),
        GonderimT: r["gonderim_t"] == DBNull.Value ? null : Convert.ToDateTime(r["gonderim_t"]),
        GibNo: r["gib_no"] == DBNull.Value ? null : r["gib_no"]?.ToString()?.Trim(),
        SonHata: r["son_hata"] == DBNull.Value ? null : r["son_hata"]?.ToString(),
        SiraAlanAd: r["sira_alan_ad"] == DBNull.Value ? null : r["sira_alan_ad"]?.ToString()?.Trim(),
        SiraT: Convert.ToDateTime(r["sira_t"]),
        SiraNo: r["sira_no"] == DBNull.Value ? null : Convert.ToInt32(r["sira_no"]),
        SonDenemeT: r["son_deneme_t"] == DBNull.Value ? null : Convert.ToDateTime(r["son_deneme_t"]));

    /// <summary>
    /// Reads only the settings row with id 1; if that row is missing, the reader yields nothing.
    /// </summary>
    private const string AyarSql = @"
SELECT TOP 1 aktif, duraklatildi, duraklatma_nedeni, azami_deneme, tur_tavani
FROM dbo.APP_FATURA_GONDERIM_AYAR WHERE id = 1;";

    public async Task<FaturaKuyrukAyari> AyarGetirAsync(CancellationToken ct = default)
    {
        // These are the fallback settings: inactive, not paused, no reason, AzamiDeneme 3 and
        // TurTavani 2. They are returned both when the row is absent and when reading fails with a
        // SqlException.
        var kapali = new FaturaKuyrukAyari(false, false, null, 3, 2);
        try
        {
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(AyarSql, cn);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (!await r.ReadAsync(ct)) return kapali;

            return new FaturaKuyrukAyari(
                Aktif: Convert.ToInt32(r["aktif"]) == 1,
                Duraklatildi: Convert.ToInt32(r["duraklatildi"]) == 1,
                DuraklatmaNedeni: r["duraklatma_nedeni"] == DBNull.Value ? null : r["duraklatma_nedeni"]?.ToString(),
                AzamiDeneme: Math.Max(1, Convert.ToInt32(r["azami_deneme"])),
                TurTavani: Math.Max(1, Convert.ToInt32(r["tur_tavani"])));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (SqlException)
        {
            // Ayar okunamadıysa bekçi YOK kabul edilir: kuyruk çalışmaz, mevcut davranış değişmez.
            return kapali;
        }
    }

    // -------------------------------------------------------------
    // Kullanıcı eylemleri — SQL'in kendi geçiş kurallarıyla.
    // -------------------------------------------------------------

    /// <summary>
    /// Evrak için satırı hazırlar (yoksa) ve kuyruğa alır. Terminalden dirilen satırda
    /// GİB kimlik alanları (<c>gib_uuid</c>) korunur.
    /// </summary>
    private const string SirayaAlSql = @"
DECLARE @kod nvarchar(40), @unvan nvarchar(120), @tarih datetime, @uuid uniqueidentifier;

SELECT TOP 1
    @kod   = LTRIM(RTRIM(cha.cha_kod)),
    @tarih = cha.cha_tarihi,
    @uuid  = cha.cha_uuid,
    @unvan = LTRIM(RTRIM(ch.cari_unvan1))
FROM dbo.CARI_HESAP_HAREKETLERI cha
LEFT JOIN dbo.CARI_HESAPLAR ch ON ch.cari_kod = cha.cha_kod
WHERE cha.cha_evrakno_seri = @seri
  AND cha.cha_evrakno_sira = @sira
  AND cha.cha_satir_no     = 0
  AND cha.cha_evrak_tip    = 63
ORDER BY cha.cha_iptal;

IF @kod IS NULL
BEGIN
    SELECT TOP 0 
    k.id, k.seri, k.sira, k.durum, k.bekleme_nedeni, k.deneme_sayisi,
    k.fatura_t, k.cari_kod, k.cari_unvan, k.gonderim_t, k.gib_no, k.son_hata,
    k.sira_alan_ad, k.sira_t, k.son_deneme_t,
    CASE WHEN k.durum <> N'SIRADA' THEN NULL ELSE
        (SELECT COUNT(*) + 1
           FROM dbo.APP_FATURA_GONDERIM_KUYRUK o
          WHERE o.seri = k.seri AND o.durum = N'SIRADA' AND o.sira < k.sira)
    END AS sira_no FROM dbo.APP_FATURA_GONDERIM_KUYRUK k;
    RETURN;
END

-- Kapanmış ve yeniden açılabilir satırı dirilt (kullanıcı bilerek yeniden sıraya alıyor).
UPDATE dbo.APP_FATURA_GONDERIM_KUYRUK
   SET durum          = N'SIRADA',
       bekleme_nedeni = NULL,
       son_hata       = NULL,
       deneme_sayisi  = 0,
       ilk_deneme_t   = NULL,
       son_deneme_t   = NULL,
       cari_kod       = @kod,
       cari_unvan     = @unvan,
       fatura_t       = @tarih,
       cha_uuid       = @uuid,
       sira_alan_id   = @kullaniciId,
       sira_alan_ad   = @kullaniciAd,
       sira_t         = SYSUTCDATETIME(),
       lastup_t       = SYSUTCDATETIME()
 WHERE seri = @seri AND sira = @sira
   AND durum IN (N'HATA', N'IPTAL', N'VAZGECILDI');

IF NOT EXISTS (SELECT 1 FROM dbo.APP_FATURA_GONDERIM_KUYRUK WHERE seri = @seri AND sira = @sira)
BEGIN
    INSERT INTO dbo.APP_FATURA_GONDERIM_KUYRUK
        (seri, sira, cha_uuid, cari_kod, cari_unvan, fatura_t, durum, sira_alan_id, sira_alan_ad)
    VALUES
        (@seri, @sira, @uuid, @kod, @unvan, @tarih, N'SIRADA', @kullaniciId, @kullaniciAd);
END

SELECT TOP 1 
    k.id, k.seri, k.sira, k.durum, k.bekleme_nedeni, k.deneme_sayisi,
    k.fatura_t, k.cari_kod, k.cari_unvan, k.gonderim_t, k.gib_no, k.son_hata,
    k.sira_alan_ad, k.sira_t, k.son_deneme_t,
    CASE WHEN k.durum <> N'SIRADA' THEN NULL ELSE
        (SELECT COUNT(*) + 1
           FROM dbo.APP_FATURA_GONDERIM_KUYRUK o
          WHERE o.seri = k.seri AND o.durum = N'SIRADA' AND o.sira < k.sira)
    END AS sira_no
FROM dbo.APP_FATURA_GONDERIM_KUYRUK k
WHERE k.seri = @seri AND k.sira = @sira;";

    /// <summary>
    /// Blank seri or a sira of zero or less returns null without touching the database. The batch
    /// first looks up the document header in CARI_HESAP_HAREKETLERI (satir_no 0, evrak_tip 63),
    /// taking the first match by ascending cha_iptal. If no header with a code is found, it returns
    /// a zero-row result with the same columns, and this method returns null. Otherwise a row in
    /// HATA, IPTAL or VAZGECILDI is reset to SIRADA with zero attempts, fresh cari data and the new
    /// user, and a missing row is inserted. Rows in other states stay unchanged, so the caller must
    /// check Durum on the returned row.
    /// </summary>
    public async Task<FaturaKuyrukSatiri?> SirayaAlAsync(string seri, int sira, int? kullaniciId,
        string? kullaniciAd, CancellationToken ct = default)
    {
        var temizSeri = (seri ?? "").Trim();
        if (temizSeri.Length == 0 || sira <= 0) return null;

        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(SirayaAlSql, cn);
        cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = temizSeri;
        cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
        // A missing user id is sent as NULL, and the revived or inserted row then records no
        // sira_alan_id.
        cmd.Parameters.Add("@kullaniciId", SqlDbType.Int).Value = (object?)kullaniciId ?? DBNull.Value;
        // A blank or whitespace user name is stored as NULL; any other name is trimmed first.
        cmd.Parameters.Add("@kullaniciAd", SqlDbType.NVarChar, 80).Value =
            string.IsNullOrWhiteSpace(kullaniciAd) ? DBNull.Value : kullaniciAd.Trim();

        await using var r = await cmd.ExecuteReaderAsync(ct);
        // The batch ends with either a zero-row or a single-row select, so reading at most one row
        // covers both outcomes.
        return await r.ReadAsync(ct) ? Oku(r) : null;
    }

    /// <summary>Yalnız SIRADA durumundaki satırı vazgeçirir.</summary>
    private const string VazgecSql = @"
UPDATE dbo.APP_FATURA_GONDERIM_KUYRUK
   SET durum = N'VAZGECILDI', bekleme_nedeni = NULL, lastup_t = SYSUTCDATETIME()
 WHERE seri = @seri AND sira = @sira AND durum = N'SIRADA';
SELECT @@ROWCOUNT;";

    public async Task<bool> VazgecAsync(string seri, int sira, CancellationToken ct = default)
    {
        var temizSeri = (seri ?? "").Trim();
        if (temizSeri.Length == 0 || sira <= 0) return false;

        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(VazgecSql, cn);
        cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = temizSeri;
        cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
        // The UPDATE produces no result set, so the scalar read is the value from SELECT
        // @@ROWCOUNT.
        var sonuc = await cmd.ExecuteScalarAsync(ct);
        return sonuc is not null and not DBNull && Convert.ToInt32(sonuc) > 0;
    }

    /// <summary>
    /// Returns null for invalid input, for a missing row and on a SqlException alike, so a caller
    /// cannot tell these cases apart from the result.
    /// </summary>
    public async Task<FaturaKuyrukSatiri?> SatirAsync(string seri, int sira, CancellationToken ct = default)
    {
        var temizSeri = (seri ?? "").Trim();
        if (temizSeri.Length == 0 || sira <= 0) return null;
        try
        {
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(@"SELECT TOP 1 " + SatirSel +
                @" FROM dbo.APP_FATURA_GONDERIM_KUYRUK k WHERE k.seri = @seri AND k.sira = @sira;", cn);
            cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = temizSeri;
            cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            return await r.ReadAsync(ct) ? Oku(r) : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (SqlException) { return null; }
    }

    public async Task<IReadOnlyList<FaturaKuyrukSatiri>> ListeAsync(bool yalnizAcik, int enFazla,
        CancellationToken ct = default)
    {
        // With yalnizAcik set, only SIRADA and GONDERILIYOR rows are listed, in queue order by
        // seri then sira. Otherwise every state is listed, newest id first. SatirSel is a
        // constant, so interpolating it puts no caller input into the SQL.
        var sql = yalnizAcik
            ? $@"SELECT TOP (@enFazla) {SatirSel}
               FROM dbo.APP_FATURA_GONDERIM_KUYRUK k
               WHERE k.durum IN (N'SIRADA', N'GONDERILIYOR')
               ORDER BY k.seri, k.sira;"
            : $@"SELECT TOP (@enFazla) {SatirSel}
               FROM dbo.APP_FATURA_GONDERIM_KUYRUK k
               ORDER BY k.id DESC;";
        try
        {
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(sql, cn);
            // The row cap is clamped to 1..500, so an enFazla of 0 becomes 1 and 1000 becomes 500.
            cmd.Parameters.Add("@enFazla", SqlDbType.Int).Value = Math.Clamp(enFazla, 1, 500);

            var liste = new List<FaturaKuyrukSatiri>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) liste.Add(Oku(r));
            return liste;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (SqlException) { return Array.Empty<FaturaKuyrukSatiri>(); }
    }

    /// <summary>HATA / BELİRSİZ durumda ve GİB no'su olmayan, onarım için teslim edilecek satırlar.</summary>
    public async Task<IReadOnlyList<FaturaKuyrukSatiri>> OnarilacakSatirlarAsync(int enFazla, CancellationToken ct = default)
    {
        // Selects HATA and BELIRSIZ rows that never received a gib_no, in seri and sira order,
        // capped by the same 1..500 clamp. A SqlException yields an empty list instead of an
        // error.
        try
        {
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(@"SELECT TOP (@enFazla) " + SatirSel + @"
               FROM dbo.APP_FATURA_GONDERIM_KUYRUK k
               WHERE k.durum IN (N'HATA', N'BELIRSIZ') AND k.gib_no IS NULL
               ORDER BY k.seri, k.sira;", cn);
            cmd.Parameters.Add("@enFazla", SqlDbType.Int).Value = Math.Clamp(enFazla, 1, 500);
            var liste = new List<FaturaKuyrukSatiri>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) liste.Add(Oku(r));
            return liste;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (SqlException) { return Array.Empty<FaturaKuyrukSatiri>(); }
    }

    /// <summary>UUID yalnız satırda henüz yoksa yazılır; sonraki gönderimlerde aynı UUID kullanılır.</summary>
    public async Task<bool> UuidYazAsync(string seri, int sira, string uuid, CancellationToken ct = default)
    {
        // Makes the UUID write-once. The call returns true only when it filled a NULL or blank
        // gib_uuid. It returns false when a UUID is already present (the stored value is kept),
        // when no row matches, or on a SqlException.
        try
        {
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(@"
UPDATE dbo.APP_FATURA_GONDERIM_KUYRUK
   SET gib_uuid = @uuid, lastup_t = SYSUTCDATETIME()
 WHERE seri = @seri AND sira = @sira
   AND (gib_uuid IS NULL OR LTRIM(RTRIM(gib_uuid)) = N'');", cn);
            cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = (seri ?? "").Trim();
            cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
            cmd.Parameters.Add("@uuid", SqlDbType.NVarChar, 40).Value = uuid;
            var n = await cmd.ExecuteNonQueryAsync(ct);
            return n > 0;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (SqlException) { return false; }
    }

    public async Task<string?> UuidOkuAsync(string seri, int sira, CancellationToken ct = default)
    {
        try
        {
            // Blank, whitespace-only or missing UUIDs come back as null, as does a SqlException;
            // otherwise the stored value is returned trimmed.
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(@"
SELECT TOP 1 gib_uuid FROM dbo.APP_FATURA_GONDERIM_KUYRUK
 WHERE seri = @seri AND sira = @sira
   AND gib_uuid IS NOT NULL AND LTRIM(RTRIM(gib_uuid)) <> N'';", cn);
            cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = (seri ?? "").Trim();
            cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
            var n = await cmd.ExecuteScalarAsync(ct);
            return (n is null or DBNull) ? null : n.ToString()?.Trim();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (SqlException) { return null; }
    }

    /// <summary>UUID'si dolu ve verilen gün penceresi içinde sıraya alınmış satırlar.</summary>
    public async Task<IReadOnlyList<FaturaUuidKaydi>> UuidliSatirlarAsync(int gunPenceresi, int enFazla, CancellationToken ct = default)
    {
        try
        {
            // Lists rows with a non-blank gib_uuid whose sira_t falls within the last @gun days,
            // measured back from the current UTC time.
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(@"
SELECT TOP (@enFazla) k.id, k.seri, k.sira, k.gib_uuid, k.durum, k.gib_no
  FROM dbo.APP_FATURA_GONDERIM_KUYRUK k
 WHERE k.gib_uuid IS NOT NULL AND LTRIM(RTRIM(k.gib_uuid)) <> N''
   AND k.sira_t >= DATEADD(DAY, -@gun, SYSUTCDATETIME())
 ORDER BY k.seri, k.sira;", cn);
            cmd.Parameters.Add("@enFazla", SqlDbType.Int).Value = Math.Clamp(enFazla, 1, 500);
            // The day window is clamped to 1..90, so 0 becomes 1 and 365 becomes 90. The row cap
            // uses the same 1..500 clamp as the other lists.
            cmd.Parameters.Add("@gun", SqlDbType.Int).Value = Math.Clamp(gunPenceresi, 1, 90);
            var liste = new List<FaturaUuidKaydi>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                liste.Add(new FaturaUuidKaydi(
                    Id: Convert.ToInt64(r["id"]),
                    Seri: r["seri"]?.ToString()?.Trim() ?? string.Empty,
                    Sira: Convert.ToInt32(r["sira"]),
                    Uuid: r["gib_uuid"]?.ToString()?.Trim() ?? string.Empty,
                    Durum: r["durum"]?.ToString()?.Trim() ?? string.Empty,
                    GibNo: r["gib_no"] == DBNull.Value ? null : r["gib_no"]?.ToString()?.Trim()));
            }
            return liste;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (SqlException) { return Array.Empty<FaturaUuidKaydi>(); }
    }

    /// <summary>
    /// Yalnız HATA durumunda ve GİB no'su olmayan satırı SIRADA yapar;
    /// başka durumdaki satır için 0 döner.
    /// </summary>
    private const string OtomatikSirayaAlSql = @"
UPDATE dbo.APP_FATURA_GONDERIM_KUYRUK
   SET durum          = N'SIRADA',
       bekleme_nedeni = @neden,
       lastup_t       = SYSUTCDATETIME()
 WHERE id = @id AND durum = N'HATA' AND gib_no IS NULL;
SELECT @@ROWCOUNT;";

    /// <summary>
    /// Unlike SirayaAlAsync, this targets the row by id and only moves a HATA row that has no
    /// gib_no back to SIRADA. It keeps deneme_sayisi and stores neden as bekleme_nedeni, with a
    /// blank neden stored as NULL. It returns true only if the row changed, and SQL errors are not
    /// caught.
    /// </summary>
    public async Task<bool> OtomatikSirayaAlAsync(long id, string? neden, CancellationToken ct = default)
    {
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(OtomatikSirayaAlSql, cn);
        cmd.Parameters.Add("@id", SqlDbType.BigInt).Value = id;
        cmd.Parameters.Add("@neden", SqlDbType.NVarChar, 500).Value =
            string.IsNullOrWhiteSpace(neden) ? DBNull.Value : neden.Trim();

        var sonuc = await cmd.ExecuteScalarAsync(ct);
        return sonuc is not null and not DBNull && Convert.ToInt32(sonuc) > 0;
    }

    /// <summary>
    /// Marks the row GONDERILIYOR whatever its current state and increments deneme_sayisi (for
    /// example 2 becomes 3). ilk_deneme_t is stamped only on the first attempt because of ISNULL,
    /// son_deneme_t is stamped on every attempt, and any waiting reason is cleared.
    /// </summary>
    private const string DenemeSql = @"
UPDATE dbo.APP_FATURA_GONDERIM_KUYRUK
   SET durum         = N'GONDERILIYOR',
       deneme_sayisi = deneme_sayisi + 1,
       ilk_deneme_t  = ISNULL(ilk_deneme_t, SYSUTCDATETIME()),
       son_deneme_t  = SYSUTCDATETIME(),
       bekleme_nedeni = NULL,
       lastup_t      = SYSUTCDATETIME()
 WHERE id = @id;";

    /// <summary>
    /// An id that matches no row changes nothing and raises no error; SQL failures reach the
    /// caller.
    /// </summary>
    public async Task DenemeBasladiAsync(long id, CancellationToken ct = default)
    {
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(DenemeSql, cn);
        cmd.Parameters.Add("@id", SqlDbType.BigInt).Value = id;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Sonuç durumunu yazar. GONDERILDI'de <c>gonderim_t</c> damgalanır; <c>gib_no</c> verildiyse
    /// yazılır. <paramref name="hata"/> <c>son_hata</c>'ya yazılır ve bekleme nedeni silinir.
    /// </summary>
    private const string DurumSql = @"
UPDATE dbo.APP_FATURA_GONDERIM_KUYRUK
   SET durum      = @durum,
       gib_no     = COALESCE(@gibNo, gib_no),
       son_hata   = @hata,
       gonderim_t = CASE WHEN @durum = N'GONDERILDI' THEN ISNULL(gonderim_t, SYSUTCDATETIME())
                         ELSE gonderim_t END,
       bekleme_nedeni = NULL,
       lastup_t   = SYSUTCDATETIME()
 WHERE id = @id;";

    /// <summary>
    /// Writes durum exactly as given, with no check against the known states. A blank gibNo is sent
    /// as NULL, and COALESCE then keeps any gib_no already stored. gonderim_t is stamped only the
    /// first time a row reaches GONDERILDI, and later GONDERILDI writes keep it. son_hata is
    /// overwritten on every call, so calling without hata clears the previous error text.
    /// </summary>
    public async Task DurumYazAsync(long id, string durum, string? gibNo = null, string? hata = null,
        CancellationToken ct = default)
    {
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(DurumSql, cn);
        cmd.Parameters.Add("@id", SqlDbType.BigInt).Value = id;
        cmd.Parameters.Add("@durum", SqlDbType.NVarChar, 20).Value = durum;
        cmd.Parameters.Add("@gibNo", SqlDbType.NVarChar, 40).Value =
            string.IsNullOrWhiteSpace(gibNo) ? DBNull.Value : gibNo.Trim();
        // Unlike gibNo, a non-blank hata is stored untrimmed.
        cmd.Parameters.Add("@hata", SqlDbType.NVarChar, 1000).Value =
            string.IsNullOrWhiteSpace(hata) ? DBNull.Value : hata;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Updates only when the reason actually changes, with NULL and empty text treated as equal.
    /// For example, a stored NULL and a new blank reason both compare as '', so no row is touched
    /// and lastup_t keeps its value.
    /// </summary>
    private const string BeklemeSql = @"
UPDATE dbo.APP_FATURA_GONDERIM_KUYRUK
   SET bekleme_nedeni = @neden, lastup_t = SYSUTCDATETIME()
 WHERE id = @id
   AND ISNULL(bekleme_nedeni, N'') <> ISNULL(@neden, N'');";

    /// <summary>
    /// A blank or whitespace reason is sent as NULL, which clears the stored reason. Callers get no
    /// indication of whether anything changed.
    /// </summary>
    public async Task BeklemeYazAsync(long id, string? neden, CancellationToken ct = default)
    {
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(BeklemeSql, cn);
        cmd.Parameters.Add("@id", SqlDbType.BigInt).Value = id;
        cmd.Parameters.Add("@neden", SqlDbType.NVarChar, 400).Value =
            string.IsNullOrWhiteSpace(neden) ? DBNull.Value : neden;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Sets the pause flag, time and reason on settings row 1; AyarGetirAsync later reads the flag
    /// and reason back. If that row does not exist, the UPDATE matches nothing and no error is
    /// raised.
    /// </summary>
    public async Task DuraklatAsync(string neden, CancellationToken ct = default)
    {
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(@"
UPDATE dbo.APP_FATURA_GONDERIM_AYAR
   SET duraklatildi = 1, duraklatma_t = SYSUTCDATETIME(),
       duraklatma_nedeni = @neden, lastup_t = SYSUTCDATETIME()
 WHERE id = 1;", cn);
        cmd.Parameters.Add("@neden", SqlDbType.NVarChar, 500).Value = neden;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Clears the pause flag, time and reason, and records the acting user in lastup_id, or NULL
    /// when no user id is given.
    /// </summary>
    public async Task DevamEtAsync(int? kullaniciId, CancellationToken ct = default)
    {
        await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(@"
UPDATE dbo.APP_FATURA_GONDERIM_AYAR
   SET duraklatildi = 0, duraklatma_t = NULL, duraklatma_nedeni = NULL,
       lastup_t = SYSUTCDATETIME(), lastup_id = @kullaniciId
 WHERE id = 1;", cn);
        cmd.Parameters.Add("@kullaniciId", SqlDbType.Int).Value = (object?)kullaniciId ?? DBNull.Value;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Stamps the current UTC time and the given result text as the last run on settings row 1;
    /// only cancellation escapes this method.
    /// </summary>
    public async Task KosuDamgalaAsync(string sonuc, CancellationToken ct = default)
    {
        try
        {
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(@"
UPDATE dbo.APP_FATURA_GONDERIM_AYAR
   SET son_kosu_t = SYSUTCDATETIME(), son_kosu_sonuc = @sonuc
 WHERE id = 1;", cn);
            cmd.Parameters.Add("@sonuc", SqlDbType.NVarChar, 500).Value = sonuc;
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (SqlException)
        {
            // Damga yazılamasa kuyruk işi yarım kalmaz; konsol "son koşu" göstermez, bu ikincil.
        }
    }
}
