using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Bildirim;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Uygulama içi bildirim listeleri: sipariş onayları (APP_SIPARIS_AKSIYON_LOG 'onayla' kayıtları,
/// evrak başına), tahsilat çek/senetleri ve kağıt bitti bildirimleri; her tür için kullanıcının
/// son görülen zamanı APP_BILDIRIM_OKUMA'da tutulur.
/// </summary>
public sealed class BildirimRepository : IBildirimRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    public BildirimRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Kapsam süzgeci: Tumu süzmez; Kendi yalnız kullanıcının temsilci kodlarındaki siparişleri,
    /// Mudur bunlara ek olarak müdürle en az bir kodu paylaşan aktif kullanıcıların kodlarını
    /// görür. Kodlar APP_KULLANICILAR.temsilci_kodu'nda virgülle ayrılmıştır.
    /// </summary>
    internal static string KapsamSuzgeci(BildirimFiltreScope scope, string saticiKolonu) => scope switch
    {
        BildirimFiltreScope.Tumu => string.Empty,
        BildirimFiltreScope.Kendi => $"""
             AND {saticiKolonu} IN (
                SELECT LTRIM(RTRIM(v.value)) FROM dbo.APP_KULLANICILAR k
                CROSS APPLY STRING_SPLIT(ISNULL(k.temsilci_kodu, N''), ',') v
                WHERE k.id = @kid AND LTRIM(RTRIM(v.value)) <> N'')
            """,
        _ => $"""
             AND {saticiKolonu} IN (
                SELECT LTRIM(RTRIM(v.value)) FROM dbo.APP_KULLANICILAR k
                CROSS APPLY STRING_SPLIT(ISNULL(k.temsilci_kodu, N''), ',') v
                WHERE LTRIM(RTRIM(v.value)) <> N''
                  AND (k.id = @kid OR (k.aktif = 1 AND EXISTS (
                        SELECT 1
                        FROM STRING_SPLIT(ISNULL(k.temsilci_kodu, N''), ',') a
                        JOIN dbo.APP_KULLANICILAR m ON m.id = @kid
                        CROSS APPLY STRING_SPLIT(ISNULL(m.temsilci_kodu, N''), ',') b
                        WHERE LTRIM(RTRIM(a.value)) = LTRIM(RTRIM(b.value)) AND LTRIM(RTRIM(a.value)) <> N''))))
            """,
    };

    /// <summary>Onaylanan sipariş evrakları: son onay zamanı, onaylanan satır sayısı.</summary>
    private static string OnaySql(BildirimFiltreScope scope) => $"""
        SELECT l.sip_seri, l.sip_sira, MAX(l.log_id) AS log_id, MAX(l.olusturma_t) AS zaman, COUNT(*) AS satir,
               MAX(l.kullanici_adi) AS onaylayan, MAX(s.sip_musteri_kod) AS cari_kod,
               MAX(c.cari_unvan1) AS cari_unvan, MAX(s.sip_satici_kod) AS satici
        FROM dbo.APP_SIPARIS_AKSIYON_LOG l
        LEFT JOIN dbo.SIPARISLER s
            ON s.sip_evrakno_seri = l.sip_seri AND s.sip_evrakno_sira = l.sip_sira
           AND s.sip_satirno = l.sip_satirno AND {SiparisBelgeTipi.KosulFor("s")}
        LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = s.sip_musteri_kod
        WHERE l.aksiyon = 'onayla' AND l.olusturma_t >= @since{KapsamSuzgeci(scope, "s.sip_satici_kod")}
        GROUP BY l.sip_seri, l.sip_sira
        """;

    public async Task<IReadOnlyList<OnayBildirimDto>> GetOnaylarAsync(BildirimFiltreScope scope, int currentUserId, DateTime sinceUtc, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // ORDER BY is added here, not in OnaySql, because the same text is used as a derived table
        // in the unread count, where ORDER BY is not allowed without TOP. For any scope but Tumu,
        // the filter on s.sip_satici_kod drops log rows with no matching order line, since NULL IN
        // (...) is never true.
        await using var cmd = new SqlCommand(OnaySql(scope) + " ORDER BY zaman DESC", conn);
        // Bound for every scope; with Tumu the SQL does not reference it.
        cmd.Parameters.AddWithValue("@kid", currentUserId);
        cmd.Parameters.AddWithValue("@since", sinceUtc);

        var liste = new List<OnayBildirimDto>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Onaylayan is the alphabetically greatest name among the evrak's approval rows, not
            // necessarily the latest approver. Times are stored without a kind; marking them Utc
            // keeps them from being read as local time.
            liste.Add(new OnayBildirimDto
            {
                Seri = r.GetStringOrNull("sip_seri")?.Trim() ?? string.Empty,
                Sira = r.GetInt32OrZero("sip_sira"),
                LogId = Convert.ToInt64(r["log_id"]),
                Zaman = DateTime.SpecifyKind(r.GetDateTime(r.GetOrdinal("zaman")), DateTimeKind.Utc),
                SatirSayisi = r.GetInt32OrZero("satir"),
                OnaylayanAdi = r.GetStringOrNull("onaylayan")?.Trim(),
                CariKod = r.GetStringOrNull("cari_kod")?.Trim(),
                CariUnvan = r.GetStringOrNull("cari_unvan")?.Trim(),
                SaticiKodu = r.GetStringOrNull("satici")?.Trim(),
            });
        }
        return liste;
    }

    public async Task<int> GetOkunmamisSayiAsync(BildirimFiltreScope scope, int currentUserId, DateTime sinceUtc, DateTime? sonGorulenUtc, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Counts evrak groups, not log rows. An evrak approved more than once counts once, and
        // only if its latest approval is later than @esik.
        await using var cmd = new SqlCommand($"SELECT COUNT(*) FROM ({OnaySql(scope)}) x WHERE x.zaman > @esik", conn);
        cmd.Parameters.AddWithValue("@kid", currentUserId);
        cmd.Parameters.AddWithValue("@since", sinceUtc);
        // The threshold is the later of the last-seen time and the window start. Example: window
        // from 10:00, last seen 09:00 → 10:00; last seen 11:00 → 11:00. The test is strict, so an
        // item stamped exactly at the last-seen time counts as read.
        cmd.Parameters.AddWithValue("@esik", Esik(sinceUtc, sonGorulenUtc));
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
    }

    /// <summary>Kesilmiş çek (1) ve senet (2) makbuzları; müdür ve plasiyer kapsamı satıcı koduyla süzülür.</summary>
    private static string TahsilatSql(BildirimFiltreScope scope) => $"""
        FROM dbo.APP_TAHSILAT_MAKBUZ m
        WHERE m.makbuz_tip IN (1, 2) AND m.durum = N'KESILDI' AND m.olusturma_t >= @since{KapsamSuzgeci(scope, "m.satici_kodu")}
        """;

    public async Task<IReadOnlyList<TahsilatCekSenetBildirimDto>> GetTahsilatCekSenetAsync(BildirimFiltreScope scope, int currentUserId, DateTime sinceUtc, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            SELECT m.id, m.olusturma_t, m.cha_seri, m.cha_sira, m.makbuz_tip, m.tutar, m.vade,
                   m.cari_kod, m.cari_unvan, m.satici_kodu, m.olusturan_adi
            """ + TahsilatSql(scope) + " ORDER BY m.olusturma_t DESC", conn);
        cmd.Parameters.AddWithValue("@kid", currentUserId);
        cmd.Parameters.AddWithValue("@since", sinceUtc);

        var liste = new List<TahsilatCekSenetBildirimDto>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            liste.Add(new TahsilatCekSenetBildirimDto
            {
                MakbuzId = Convert.ToInt64(r["id"]),
                Zaman = DateTime.SpecifyKind(r.GetDateTime(r.GetOrdinal("olusturma_t")), DateTimeKind.Utc),
                Seri = r.GetStringOrNull("cha_seri")?.Trim() ?? string.Empty,
                Sira = r.GetInt32OrNull("cha_sira"),
                Tip = Convert.ToInt32(r["makbuz_tip"]),
                Tutar = r.GetDecimalOrZero("tutar"),
                Vade = r.GetDateTimeOrNull("vade"),
                CariKod = r.GetStringOrNull("cari_kod")?.Trim(),
                CariUnvan = r.GetStringOrNull("cari_unvan")?.Trim(),
                SaticiKodu = r.GetStringOrNull("satici_kodu")?.Trim(),
                OlusturanAdi = r.GetStringOrNull("olusturan_adi")?.Trim(),
            });
        }
        return liste;
    }

    public async Task<int> GetTahsilatCekSenetOkunmamisSayiAsync(BildirimFiltreScope scope, int currentUserId, DateTime sinceUtc, DateTime? sonGorulenUtc, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Same threshold rule as the approval count, applied to the receipt's creation time.
        await using var cmd = new SqlCommand("SELECT COUNT(*) " + TahsilatSql(scope) + " AND m.olusturma_t > @esik", conn);
        cmd.Parameters.AddWithValue("@kid", currentUserId);
        cmd.Parameters.AddWithValue("@since", sinceUtc);
        cmd.Parameters.AddWithValue("@esik", Esik(sinceUtc, sonGorulenUtc));
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
    }

    /// <summary>
    /// No scope filter here, so every caller sees every paper notification. The inner join drops
    /// notifications whose user row does not exist.
    /// </summary>
    private const string KagitBittiSql = """
        FROM dbo.APP_KAGIT_BITIRME_BILDIRIM b
        JOIN dbo.APP_KULLANICILAR k ON k.id = b.kullanici_id
        WHERE b.gonderim_t >= @since
        """;

    public async Task<IReadOnlyList<KagitBittiBildirimDto>> GetKagitBittiAsync(DateTime sinceUtc, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(
            "SELECT b.kullanici_id, k.kullanici_adi, k.ad_soyad, b.gun, b.gonderim_t " + KagitBittiSql + " ORDER BY b.gonderim_t DESC", conn);
        cmd.Parameters.AddWithValue("@since", sinceUtc);

        var liste = new List<KagitBittiBildirimDto>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Read by ordinal, so the column order must match the SELECT above. A NULL full name
            // falls back to the user name. Gun is a day value and is left without a kind.
            liste.Add(new KagitBittiBildirimDto
            {
                KullaniciId = r.GetInt32(0),
                KullaniciAdi = r.GetString(1),
                AdSoyad = r.IsDBNull(2) ? r.GetString(1) : r.GetString(2),
                Gun = r.GetDateTime(3),
                GonderimT = DateTime.SpecifyKind(r.GetDateTime(4), DateTimeKind.Utc),
            });
        }
        return liste;
    }

    public async Task<int> GetKagitBittiOkunmamisSayiAsync(DateTime sinceUtc, DateTime? sonGorulenUtc, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("SELECT COUNT(*) " + KagitBittiSql + " AND b.gonderim_t > @esik", conn);
        cmd.Parameters.AddWithValue("@since", sinceUtc);
        cmd.Parameters.AddWithValue("@esik", Esik(sinceUtc, sonGorulenUtc));
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
    }

    public async Task<DateTime?> GetSonGorulenAsync(int kullaniciId, string tipi, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(
            "SELECT son_gorulen_t FROM dbo.APP_BILDIRIM_OKUMA WHERE kullanici_id = @kid AND tipi = @tipi", conn);
        cmd.Parameters.AddWithValue("@kid", kullaniciId);
        cmd.Parameters.AddWithValue("@tipi", tipi);
        // Both a missing row and a NULL value map to null.
        return await cmd.ExecuteScalarAsync(ct) is DateTime t ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : null;
    }

    public async Task UpsertSonGorulenAsync(int kullaniciId, string tipi, DateTime zamanUtc, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // @@ROWCOUNT after the UPDATE is 0 only when the user has no row for this type yet; the
        // INSERT then creates it, and later calls overwrite the time.
        await using var cmd = new SqlCommand("""
            UPDATE dbo.APP_BILDIRIM_OKUMA SET son_gorulen_t = @zaman WHERE kullanici_id = @kid AND tipi = @tipi;
            IF @@ROWCOUNT = 0
                INSERT INTO dbo.APP_BILDIRIM_OKUMA (kullanici_id, tipi, son_gorulen_t) VALUES (@kid, @tipi, @zaman);
            """, conn);
        cmd.Parameters.AddWithValue("@kid", kullaniciId);
        cmd.Parameters.AddWithValue("@tipi", tipi);
        cmd.Parameters.AddWithValue("@zaman", zamanUtc);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Mikro ekranında verilen onaylar: onaylayanı dolu, pencere içinde güncellenmiş ve henüz
    /// 'onayla' kaydı olmayan sipariş satırları audit kaydı olarak eklenir. Onaylayan Mikro
    /// kullanıcısı uygulama kullanıcısına eşlenemezse kullanici_id 0 yazılır.
    /// </summary>
    public async Task<int> SyncMikroOnaylariAsync(DateTime sinceUtc, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Mikro writes sip_lastup_date in local time (UTC+3), so the UTC window start is shifted
        // by three hours: since 07:00 UTC compares against 10:00. The NOT EXISTS check per order
        // line makes the sync repeatable; a second run inserts nothing for lines already logged,
        // even if a line was updated again after approval. OUTER APPLY TOP 1 takes one app user
        // when several share the Mikro number; none gives NULL and thus 0. The final SELECT
        // returns the inserted row count.
        await using var cmd = new SqlCommand($"""
            INSERT INTO dbo.APP_SIPARIS_AKSIYON_LOG
                (kullanici_id, kullanici_adi, aksiyon, sip_seri, sip_sira, sip_satirno, onceki_onayci, onceki_kapat_fl)
            SELECT ISNULL(u.id, 0), ISNULL(mk.KULLANICI_UZUN_ADI, N'Mikro'), 'onayla',
                   s.sip_evrakno_seri, s.sip_evrakno_sira, s.sip_satirno, 0, s.sip_kapat_fl
            FROM dbo.SIPARISLER s
            LEFT JOIN dbo.KULLANICILAR_VIEW mk ON mk.KULLANICI_NO = s.sip_OnaylayanKulNo
            OUTER APPLY (SELECT TOP 1 k.id FROM dbo.APP_KULLANICILAR k WHERE k.mikro_kullanici_no = s.sip_OnaylayanKulNo) u
            WHERE {SiparisBelgeTipi.KosulFor("s")}
              AND s.sip_OnaylayanKulNo > 0
              AND s.sip_lastup_date >= DATEADD(HOUR, 3, @since)      -- Mikro yerel TR (UTC+3)
              AND NOT EXISTS (
                    SELECT 1 FROM dbo.APP_SIPARIS_AKSIYON_LOG l
                    WHERE l.aksiyon = 'onayla' AND l.sip_seri = s.sip_evrakno_seri
                      AND l.sip_sira = s.sip_evrakno_sira AND l.sip_satirno = s.sip_satirno);
            SELECT @@ROWCOUNT;
            """, conn) { CommandTimeout = 60 };
        cmd.Parameters.AddWithValue("@since", sinceUtc);
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
    }

    /// <summary>Okunmamış eşiği: son görülen zaman, yoksa pencerenin başı.</summary>
    internal static DateTime Esik(DateTime sinceUtc, DateTime? sonGorulenUtc) =>
        sonGorulenUtc is { } son && son > sinceUtc ? son : sinceUtc;
}
