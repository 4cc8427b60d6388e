/*
 * Manages Portal customer accounts, which are the `APP_KULLANICILAR` rows with role `musteri`,
 * together with the tables tied to them: GR responsibility-centre links, extra tax numbers, POS
 * instalment ceilings and the `APP_PORTAL_HESAP_LOG` audit trail. Every method opens its own
 * connection from the factory, and the class keeps no state between calls beyond its injected
 * dependencies. Each write runs inside its own transaction. When it changes a row, the same
 * transaction also writes an audit row through `LogYazAsync`, and some writes revoke the account's
 * tokens too, so the change, the audit row and the revocation commit or roll back together.
 * Account creation is a two-step path. `TaraAsync` scans existing names and same-cari accounts,
 * then `OlusturAsync` tries name candidates not already taken until one insert succeeds. Reads
 * such as `CarilerSql`, `ListeSql` and `TaksitTavaniGetirAsync` return DTO lists built directly
 * from reader columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.PortalHesap;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Portal müşteri hesabı CRUD'u ve oluşturma için ham arama.
/// </summary>
public class PortalHesapRepository : IPortalHesapRepository
{
    /// <summary>
    /// Source of a fresh open connection for every method; no connection is held between calls.
    /// </summary>
    private readonly SqlConnectionFactory _connectionFactory;
    /// <summary>
    /// Used only to revoke all tokens of an account, passing this repository's connection and
    /// transaction so revocation commits or rolls back with the change that triggered it.
    /// </summary>
    private readonly IAuthTokenRepository _tokenRepository;
    private readonly ILogger<PortalHesapRepository> _logger;

    /// <summary>
    /// Role value compared case-insensitively in `TaraAsync` to split customer rows from staff
    /// rows; the SQL texts spell the same value as the literal `N'musteri'`.
    /// </summary>
    private const string MusteriRol = "musteri";

    /// <summary>
    /// Inserts a customer account with an empty `temsilci_kodu`, active flag 1 and
    /// `sifre_degistirmeli` 1, and returns the new id through `OUTPUT INSERTED.id` so
    /// `ExecuteScalarAsync` can read it. `ad_soyad` is cut to 200 characters by `LEFT`.
    /// </summary>
    public const string HesapEklemeSql = """
        INSERT INTO dbo.APP_KULLANICILAR
            (kullanici_adi, sifre_hash, ad_soyad, temsilci_kodu, rol, cari_kod, aktif,
             sifre_degistirmeli, srmrk_kodu)
        OUTPUT INSERTED.id
        VALUES (@ad, @hash, LEFT(@unvan, 200), N'', N'musteri', @cari, 1, 1, @srmrk);
        """;

    /// <summary>
    /// Sets the new hash and forces a password change, but only for an active customer row. A
    /// missing, staff or passive id updates zero rows, which `SifreYenileAsync` turns into
    /// `PortalHesapBulunamadiException`.
    /// </summary>
    public const string SifreYenilemeSql = """
        UPDATE dbo.APP_KULLANICILAR
        SET sifre_hash = @hash, sifre_degistirmeli = 1
        WHERE id = @id AND rol = N'musteri' AND aktif = 1;
        """;

    public const string SrmrkYazmaSql = """
        UPDATE dbo.APP_KULLANICILAR
        SET srmrk_kodu = @srmrk,
            ad_soyad   = LEFT(@srmrk, 200)
        WHERE id = @id
          AND rol = N'musteri'
          AND cari_kod LIKE @grDesen ESCAPE N'\';
        """;

    public const string ListeSql = """
        SELECT k.id, k.kullanici_adi, k.cari_kod,
               ISNULL(c.cari_unvan1, N'') AS cari_unvan,
               k.aktif, k.son_aktiflik_tarihi,
               k.srmrk_kodu,
               em.adet AS ek_merkez_sayisi
        FROM dbo.APP_KULLANICILAR k
        LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = k.cari_kod
        OUTER APPLY (
            SELECT COUNT(*) AS adet
            FROM dbo.APP_KULLANICI_GR_MERKEZLERI g
            WHERE g.kullanici_id = k.id
        ) em
        WHERE k.rol = N'musteri'
          AND k.cari_kod IS NOT NULL
          AND (
                @tumu = 1
             OR (
                  c.cari_iptal = 0
                  AND c.cari_temsilci_kodu COLLATE Turkish_CI_AI IN (
                        SELECT LTRIM(RTRIM(s.value)) COLLATE Turkish_CI_AI
                        FROM dbo.APP_KULLANICILAR mk
                        CROSS APPLY STRING_SPLIT(mk.temsilci_kodu, ',') s
                        WHERE mk.id = @kullaniciId AND mk.aktif = 1
                          AND LTRIM(RTRIM(s.value)) <> ''
                  )
                )
          )
        ORDER BY k.aktif DESC, cari_unvan, k.kullanici_adi;
        """;

    private const string VergiNoCariSecimi = """
        SELECT c.cari_kod, ISNULL(c.cari_unvan1, N'') AS cari_unvan
        FROM dbo.CARI_HESAPLAR c
        WHERE c.cari_iptal = 0
          AND c.cari_hidden = 0
          AND c.cari_kod NOT LIKE '120.20.0001%'
          AND LTRIM(RTRIM(ISNULL(c.cari_vdaire_no, N''))) = LTRIM(RTRIM(@vno))
        """;

    /// <summary>
    /// Built once when the type is initialised. The title column comes from
    /// `MusteriSrmrkSuzgeci.UnvanIfadesi`, and the inner raw string is embedded as an interpolation
    /// hole, so the cari set is a derived table `km` joined back to `CARI_HESAPLAR`. `mkb` yields
    /// at most one row, and only when the account is active, is a customer with a cari, and that
    /// cari is neither cancelled nor hidden. Branch (B) also drops tax numbers that are one
    /// repeated character: `REPLACE("1111111111", "1", "")` gives an empty string, so such a number
    /// never widens the set.
    /// </summary>
    public static readonly string CarilerSql = $""""
        SELECT c.cari_kod,
               -- GR hesabında kova ünvanı yerine sorumluluk merkezi: plasiyer bu listeye
               -- "hesap neyi görüyor" diye bakıyor ve GR'de cevap cari değil MERKEZDİR.
               ISNULL({MusteriSrmrkSuzgeci.UnvanIfadesi("c.cari_kod", "c.cari_unvan1")}, N'') AS cari_unvan
        FROM dbo.CARI_HESAPLAR c
        INNER JOIN ({"""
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
                    --     olarak kapalı — GR carilerinin hepsi aynı firmanın (Örnek Ticaret) kopyası ve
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
              )
            """}) km ON km.cari_kod = c.cari_kod
        ORDER BY c.cari_unvan1, c.cari_kod
        """";

    /// <summary>
    /// Stores the three injected dependencies; none of them is checked for null here.
    /// </summary>
    public PortalHesapRepository(
        SqlConnectionFactory connectionFactory,
        IAuthTokenRepository tokenRepository,
        ILogger<PortalHesapRepository> logger)
    {
        _connectionFactory = connectionFactory;
        _tokenRepository = tokenRepository;
        _logger = logger;
    }

    /// <summary>
    /// Runs `CarilerSql` for one account and maps each row to a code and title pair, turning
    /// database nulls into empty strings. An inactive or non-customer account yields an empty list,
    /// because the cross-joined `mkb` is then empty.
    /// </summary>
    public async Task<IReadOnlyList<PortalHesapCariDto>> CarileriListeleAsync(int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The whole cari set, including the three branches, is resolved in this one command, with
        // a 15-second timeout.
        using var cmd = new SqlCommand(CarilerSql, conn) { CommandTimeout = 15 };
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);

        var sonuc = new List<PortalHesapCariDto>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Rows keep the SQL order, which is by cari title and then by code.
            sonuc.Add(new PortalHesapCariDto(
                reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1)));
        }
        return sonuc;
    }

    /// <summary>
    /// Builds the instalment-ceiling view for one account. It reads the account's ceiling rows (the
    /// general row without a bank first, then one row per bank), then the selectable bank list, and
    /// finally back-fills each row's after-expiry ceiling from the active general value. Both
    /// queries share one connection and run one after the other.
    /// </summary>
    public async Task<PortalTaksitTavaniDto> TaksitTavaniGetirAsync(int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        var satirlar = new List<PortalTaksitSatiriDto>();
        // Holds the general row's ceiling only while that row has not expired; it stays null when
        // there is no general row or when its end time has passed.
        int? genelDeger = null;
        try
        {
            // The ceiling query sits inside `sp_executesql` behind an `OBJECT_ID` check. When the
            // table is absent the batch returns no result set, and the reader loop simply reads
            // nothing. Error 208 (invalid object name) raised from inside the dynamic batch is
            // caught below and only logs a warning, leaving `satirlar` empty.
            using var cmd = new SqlCommand("""
                IF OBJECT_ID('dbo.APP_POS_TAKSIT_TAVANI','U') IS NOT NULL
                    EXEC sp_executesql N'
                        SELECT t.banka_kodu,
                               t.max_taksit,
                               t.gecerli_bitis_utc,
                               CASE WHEN t.gecerli_bitis_utc IS NOT NULL
                                     AND t.gecerli_bitis_utc <= SYSUTCDATETIME()
                                    THEN 1 ELSE 0 END          AS suresi_doldu,
                               b.banka_adi,
                               b.aktif                          AS acquirer_aktif
                        FROM dbo.APP_POS_TAKSIT_TAVANI t
                        OUTER APPLY (SELECT TOP 1 x.banka_adi, x.aktif
                                     FROM BANKA_POS_AYAR x
                                     WHERE x.banka_kodu = t.banka_kodu) b
                        WHERE t.kullanici_id = @kul
                        ORDER BY CASE WHEN t.banka_kodu IS NULL THEN 0 ELSE 1 END, t.banka_kodu;',
                        N'@kul INT', @kul = @kullaniciId;
                """, conn) { CommandTimeout = 10 };
            cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // `as string` turns a database null into C# null, which marks the general row that
                // applies to all banks.
                var bankaKodu = reader["banka_kodu"] as string;
                // The expiry is decided in SQL against `SYSUTCDATETIME()`, so the application
                // clock plays no part; a null end time always gives 0.
                var suresiDoldu = Convert.ToInt32(reader["suresi_doldu"]) == 1;
                var maxTaksit = Convert.ToInt32(reader["max_taksit"]);
                // Only a general row that has not expired sets `genelDeger`. An expired general
                // row is still listed, but it does not change the fallback.
                if (bankaKodu == null && !suresiDoldu)
                {
                    genelDeger = maxTaksit;
                }

                // The unlimited flag is true when the end time is null, the after-expiry ceiling
                // starts at 0 and is replaced further down, and the bank counts as inactive when
                // no `BANKA_POS_AYAR` row matched or when its `aktif` is false.
                satirlar.Add(new PortalTaksitSatiriDto(
                    bankaKodu,
                    reader["banka_adi"] as string,
                    maxTaksit,
                    reader["gecerli_bitis_utc"] is DBNull,
                    reader["gecerli_bitis_utc"] as DateTime?,
                    suresiDoldu,
                    0,
                    reader["acquirer_aktif"] is DBNull || !Convert.ToBoolean(reader["acquirer_aktif"])));
            }
        }
        catch (SqlException ex) when (ex.Number == 208)
        {
            // Reached when the ceiling table or the bank table it references is missing; the
            // method then goes on with no ceiling rows rather than failing.
            _logger.LogWarning("APP_POS_TAKSIT_TAVANI yok — sql/portal_taksit_tavani.sql çalıştırılmamış.");
        }

        // `goruldu` compares codes case-insensitively, so `ABC` and `abc` produce a single entry,
        // and the first one in `banka_adi` order wins.
        var bankalar = new List<PortalTaksitSecilebilirBankaDto>();
        var goruldu = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = new SqlCommand("""
            SELECT banka_kodu, banka_adi, max_taksit, aktif
            FROM BANKA_POS_AYAR
            ORDER BY banka_adi
            """, conn) { CommandTimeout = 10 })
        {
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var kod = reader.GetString(reader.GetOrdinal("banka_kodu"));
                var aktif = reader.GetBoolean(reader.GetOrdinal("aktif"));
                var maxTaksit = reader.GetInt32(reader.GetOrdinal("max_taksit"));

                // An inactive bank is skipped unless the account already has a ceiling row for it,
                // so an existing setting stays visible even after its bank is switched off.
                if (!aktif && !satirlar.Any(s => string.Equals(s.BankaKodu, kod, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                if (goruldu.Add(kod))
                {
                    // The bank's own maximum is capped at 9 (a stored 12 becomes 9), and the logo
                    // path is built from the lower-cased code, for example `ABC` becomes
                    // `logo_banka/abc.png`.
                    bankalar.Add(new PortalTaksitSecilebilirBankaDto(
                        kod,
                        reader.GetString(reader.GetOrdinal("banka_adi")),
                        Math.Min(maxTaksit, 9),
                        aktif,
                        "logo_banka/" + kod.ToLowerInvariant() + ".png"));
                }
            }
        }

        // Falls back to 4 when no active general row exists. For example, an active general row of
        // 6 gives 6 to every bank row, while an expired or absent one gives 4.
        var bitisSonrasiTavan = genelDeger ?? 4;
        for (var i = 0; i < satirlar.Count; i++)
        {
            // Rows are records, so `with` makes a changed copy that is written back in place. The
            // general row itself always gets 4, and bank rows get the value computed above.
            satirlar[i] = satirlar[i] with { BitisSonrasiTavan = satirlar[i].BankaKodu == null ? 4 : bitisSonrasiTavan };
        }

        // The general row is returned on its own (null if absent), and the bank rows are returned
        // separately in SQL order, which is by bank code.
        return new PortalTaksitTavaniDto(
            kullaniciId,
            4,
            9,
            bitisSonrasiTavan,
            satirlar.FirstOrDefault(s => s.BankaKodu == null),
            satirlar.Where(s => s.BankaKodu != null).ToList(),
            bankalar);
    }

    /// <summary>
    /// Replaces one ceiling row of a customer account. The general row is addressed when
    /// `bankaKodu` is null. With `tanimli` false the row is only deleted, which returns that scope
    /// to the default. The delete, the optional insert and the audit row share one transaction.
    /// </summary>
    public async Task TaksitTavaniYazAsync(
        PortalHesapHedef hedef, string? bankaKodu, bool tanimli, int maxTaksit, bool suresiz,
        int acanId, string acanAd, CancellationToken ct = default)
    {
        // Checked before any connection is opened, so a null target never starts a transaction.
        ArgumentNullException.ThrowIfNull(hedef);

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The cast is needed because `BeginTransactionAsync` returns the base `DbTransaction`,
        // while `SqlCommand` and `LogYazAsync` take a `SqlTransaction`.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // `THROW 50001` aborts the batch for ids that are not customers; the resulting
            // `SqlException` reaches the catch below, which rolls back. The delete needs the
            // explicit `IS NULL` pair, because `banka_kodu = NULL` never matches and the general
            // row could not be replaced otherwise. The end time is the current UTC time plus
            // `@saat` hours, or null when `@suresiz` is set.
            using (var cmd = new SqlCommand("""
                IF NOT EXISTS (SELECT 1 FROM dbo.APP_KULLANICILAR
                               WHERE id = @kul AND rol = N'musteri')
                    THROW 50001, N'Hedef bir Portal musteri hesabi degil.', 1;

                DELETE FROM dbo.APP_POS_TAKSIT_TAVANI
                WHERE kullanici_id = @kul
                  AND ((@banka IS NULL AND banka_kodu IS NULL) OR banka_kodu = @banka);

                IF @tanimli = 1
                    INSERT INTO dbo.APP_POS_TAKSIT_TAVANI
                        (kullanici_id, banka_kodu, max_taksit, gecerli_bitis_utc, olusturan_id)
                    VALUES
                        (@kul, @banka, @maxTaksit,
                         CASE WHEN @suresiz = 1 THEN NULL
                              ELSE DATEADD(HOUR, @saat, SYSUTCDATETIME()) END,
                         @acan);
                """, conn, tx) { CommandTimeout = 10 })
            {
                cmd.Parameters.AddWithValue("@kul", hedef.Id);
                // A null bank code must be sent as `DBNull.Value`, because `AddWithValue` with C#
                // null leaves the parameter without a value.
                cmd.Parameters.AddWithValue("@banka", (object?)bankaKodu ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@tanimli", tanimli ? 1 : 0);
                cmd.Parameters.AddWithValue("@maxTaksit", maxTaksit);
                cmd.Parameters.AddWithValue("@suresiz", suresiz ? 1 : 0);
                // The timed ceiling length is fixed at 24 hours, which matches the "24 saat" text
                // written into the audit detail.
                cmd.Parameters.AddWithValue("@saat", 24);
                cmd.Parameters.AddWithValue("@acan", acanId);
                await cmd.ExecuteNonQueryAsync(ct);
            }

            // The audit detail reads, for example, `ABC: 6 taksit (24 saat)`, or `TÜM BANKALAR:
            // varsayılana döndürüldü` when the general row is removed.
            var kapsam = bankaKodu ?? "TÜM BANKALAR";
            var detay = !tanimli
                ? kapsam + ": varsayılana döndürüldü"
                : $"{kapsam}: {maxTaksit} taksit ({(suresiz ? "süresiz" : "24 saat")})";

            // The audit row is written on the same transaction, so it is committed only together
            // with the ceiling change.
            await LogYazAsync(conn, tx, "taksit-tavani", acanId, acanAd, hedef.Id, hedef.KullaniciAdi,
                hedef.CariKod, hedef.GorunenAd, ct, detay);
            await tx.CommitAsync(ct);
        }
        catch
        {
            // Any failure, including the `THROW` for non-customer targets, undoes both the delete
            // and the insert before the exception propagates.
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Inserts one audit row using the caller's connection and transaction, so the entry exists
    /// only if the surrounding change commits. `cari_unvan` and `detay` are cut to 200 characters
    /// by `LEFT`, and a null actor name, title or detail is stored as SQL null.
    /// </summary>
    private static async Task LogYazAsync(
        SqlConnection conn, SqlTransaction tx, string aksiyon, int acanId, string? acanAd,
        int hedefId, string hedefAd, string cariKod, string? cariUnvan, CancellationToken ct,
        string? detay = null)
    {
        // Callers pass different values as `cariUnvan`: most pass the target's display name,
        // `TekDenemeAsync` passes the new display name, and `SrmrkYazAsync` passes the new centre
        // code.
        using var cmd = new SqlCommand("""
            INSERT INTO dbo.APP_PORTAL_HESAP_LOG
                (kullanici_id, kullanici_adi, hedef_kullanici_id, hedef_kullanici_adi,
                 aksiyon, cari_kod, cari_unvan, detay)
            VALUES (@u, @uAd, @hId, @hAd, @aksiyon, @cari, LEFT(@unvan, 200), LEFT(@detay, 200));
            """, conn, tx) { CommandTimeout = 5 };
        cmd.Parameters.AddWithValue("@u", acanId);
        cmd.Parameters.AddWithValue("@uAd", (object?)acanAd ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@hId", hedefId);
        cmd.Parameters.AddWithValue("@hAd", hedefAd);
        cmd.Parameters.AddWithValue("@aksiyon", aksiyon);
        cmd.Parameters.AddWithValue("@cari", cariKod);
        cmd.Parameters.AddWithValue("@unvan", (object?)cariUnvan ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@detay", (object?)detay ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Turns a GR prefix into a `LIKE` pattern for use with `ESCAPE N'\'`. The input is trimmed,
    /// `\`, `%`, `_` and `[` are escaped, and `%` is appended. For example, `" GR_1 "` becomes
    /// `GR\_1%`, which matches only a literal underscore. A blank prefix throws instead, because it
    /// would otherwise end up as a bare `%` that matches every code.
    /// </summary>
    public static string GrOnekDeseni(string grOnek)
    {
        if (string.IsNullOrWhiteSpace(grOnek))
        {
            throw new ArgumentException("GR öneki boş; sorumluluk merkezi yazılamaz.", nameof(grOnek));
        }

        // The backslash is doubled first; if it were doubled later, the escapes added for `%`, `_`
        // and `[` would themselves be doubled.
        return grOnek.Trim()
            .Replace("\\", "\\\\")
            .Replace("%", "\\%")
            .Replace("_", "\\_")
            .Replace("[", "\\[") + "%";
    }

    /// <summary>
    /// Lists an account's explicitly linked (cari, centre) pairs with two flags. The first says
    /// whether the centre exists as an active, visible definition. The second says whether the cari
    /// has any non-cancelled movement carrying that centre code. Titles of caris missing from
    /// `CARI_HESAPLAR` come back as empty strings.
    /// </summary>
    public async Task<IReadOnlyList<PortalHesapGrMerkezDto>> GrMerkezleriListeleAsync(int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The stored `g.srmrk_kodu` is compared as it is, while the definition and movement codes
        // are trimmed before comparison.
        using var cmd = new SqlCommand("""
            SELECT g.cari_kod, ISNULL(c.cari_unvan1, N'') AS cari_unvan, g.srmrk_kodu,
                   CASE WHEN EXISTS (
                        SELECT 1 FROM dbo.SORUMLULUK_MERKEZLERI s
                        WHERE LTRIM(RTRIM(ISNULL(s.som_kod, N''))) = g.srmrk_kodu
                          AND ISNULL(s.som_iptal, 0) = 0
                          AND ISNULL(s.som_hidden, 0) = 0
                   ) THEN 1 ELSE 0 END AS tanimda_var,
                   CASE WHEN EXISTS (
                        SELECT 1 FROM dbo.CARI_HESAP_HAREKETLERI h
                        WHERE h.cha_kod = g.cari_kod
                          AND h.cha_iptal = 0
                          AND LTRIM(RTRIM(ISNULL(h.cha_srmrkkodu, N''))) = g.srmrk_kodu
                   ) THEN 1 ELSE 0 END AS hareket_var
            FROM dbo.APP_KULLANICI_GR_MERKEZLERI g
            LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = g.cari_kod
            WHERE g.kullanici_id = @id
            ORDER BY g.srmrk_kodu, g.cari_kod
            """, conn) { CommandTimeout = 15 };
        cmd.Parameters.AddWithValue("@id", kullaniciId);

        var sonuc = new List<PortalHesapGrMerkezDto>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // The two `CASE` columns are integers, so `GetInt32` is compared with 1 to get the
            // flags.
            sonuc.Add(new PortalHesapGrMerkezDto(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetInt32(3) == 1,
                reader.GetInt32(4) == 1));
        }
        return sonuc;
    }

    /// <summary>
    /// Links a cari and centre pair to a customer account. The call is idempotent: adding an
    /// existing pair commits without an audit row. A non-customer target throws
    /// `PortalHesapBulunamadiException`.
    /// </summary>
    public async Task GrMerkezEkleAsync(
        PortalHesapHedef hedef, string cariKod, string srmrkKodu, int acanId, string acanAd,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(hedef);

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            int eklenen;
            bool satirVar;
            // The insert happens only for customer ids and only when the exact triple is absent.
            // `UPDLOCK, HOLDLOCK` keeps the checked range locked until commit, so two concurrent
            // adds of the same triple cannot both pass `NOT EXISTS`. `@@ROWCOUNT` must be read in
            // the statement right after the insert, before anything resets it.
            using (var cmd = new SqlCommand("""
                INSERT INTO dbo.APP_KULLANICI_GR_MERKEZLERI
                    (kullanici_id, cari_kod, srmrk_kodu, ekleyen_id)
                SELECT @kul, @cari, @srmrk, @acan
                WHERE EXISTS (SELECT 1 FROM dbo.APP_KULLANICILAR
                              WHERE id = @kul AND rol = N'musteri')
                  AND NOT EXISTS (SELECT 1 FROM dbo.APP_KULLANICI_GR_MERKEZLERI
                                  WITH (UPDLOCK, HOLDLOCK)
                                  WHERE kullanici_id = @kul
                                    AND cari_kod     = @cari
                                    AND srmrk_kodu   = @srmrk);

                SELECT @@ROWCOUNT AS eklenen,
                       CASE WHEN EXISTS (SELECT 1 FROM dbo.APP_KULLANICI_GR_MERKEZLERI
                                         WHERE kullanici_id = @kul
                                           AND cari_kod     = @cari
                                           AND srmrk_kodu   = @srmrk)
                            THEN 1 ELSE 0 END AS satir_var;
                """, conn, tx) { CommandTimeout = 10 })
            {
                cmd.Parameters.AddWithValue("@kul", hedef.Id);
                cmd.Parameters.AddWithValue("@cari", cariKod);
                cmd.Parameters.AddWithValue("@srmrk", srmrkKodu);
                cmd.Parameters.AddWithValue("@acan", acanId);

                await using var reader = await cmd.ExecuteReaderAsync(ct);
                // The batch always ends with exactly one row, so the first read is enough.
                await reader.ReadAsync(ct);
                eklenen = reader.GetInt32(0);
                satirVar = reader.GetInt32(1) == 1;
            }

            // Nothing was inserted and no such row exists: the only way to get here is a target
            // that is not a customer account.
            if (eklenen == 0 && !satirVar)
            {
                await tx.RollbackAsync(ct);
                throw new PortalHesapBulunamadiException();
            }

            // Zero inserted with the row present means the pair was already linked, so no audit
            // row is written for it.
            if (eklenen > 0)
            {
                await LogYazAsync(conn, tx, "gr-merkez-ekle", acanId, acanAd, hedef.Id, hedef.KullaniciAdi,
                    hedef.CariKod, hedef.GorunenAd, ct, cariKod + " / " + srmrkKodu);
            }
            // Also reached for an already linked pair, in which case nothing changed and the
            // commit only releases the locks.
            await tx.CommitAsync(ct);
        }
        catch (PortalHesapBulunamadiException)
        {
            // The transaction was already rolled back before this exception was thrown, so it is
            // rethrown without a second rollback, which the general catch below would attempt.
            throw;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Removes one exact (account, cari, centre) link. It returns false when no such link existed,
    /// and in that case no audit row is written; otherwise it logs and returns true.
    /// </summary>
    public async Task<bool> GrMerkezKaldirAsync(
        PortalHesapHedef hedef, string cariKod, string srmrkKodu, int acanId, string acanAd,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(hedef);

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            int silinen;
            using (var cmd = new SqlCommand("""
                DELETE FROM dbo.APP_KULLANICI_GR_MERKEZLERI
                WHERE kullanici_id = @kul
                  AND cari_kod     = @cari
                  AND srmrk_kodu   = @srmrk;
                """, conn, tx) { CommandTimeout = 10 })
            {
                cmd.Parameters.AddWithValue("@kul", hedef.Id);
                cmd.Parameters.AddWithValue("@cari", cariKod);
                cmd.Parameters.AddWithValue("@srmrk", srmrkKodu);
                silinen = await cmd.ExecuteNonQueryAsync(ct);
            }

            // A missing link is reported as false rather than as an exception, and the transaction
            // is closed without changes.
            if (silinen == 0)
            {
                await tx.RollbackAsync(ct);
                return false;
            }

            await LogYazAsync(conn, tx, "gr-merkez-kaldir", acanId, acanAd, hedef.Id, hedef.KullaniciAdi,
                hedef.CariKod, hedef.GorunenAd, ct, cariKod + " / " + srmrkKodu);
            await tx.CommitAsync(ct);
            return true;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Runs `ListeSql`. `tumu` switches between all customer accounts and those tied to the
    /// caller's representative codes, and `kullaniciId` is the caller, not a listed account.
    /// </summary>
    public async Task<IReadOnlyList<PortalHesapListeSatiri>> ListeleAsync(bool tumu, int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand(ListeSql, conn) { CommandTimeout = 15 };
        // Sent as 0 or 1 so that it can be compared with `@tumu = 1` in the SQL.
        cmd.Parameters.AddWithValue("@tumu", tumu ? 1 : 0);
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);

        var sonuc = new List<PortalHesapListeSatiri>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // `aktif` goes through `Convert.ToInt32`, so both bit and integer columns map
            // correctly. The centre code is trimmed by `Bosalt`, so a blank code becomes null.
            // `ek_merkez_sayisi` comes from `COUNT(*)` and is therefore never null in practice,
            // but null still maps to 0.
            sonuc.Add(new PortalHesapListeSatiri(
                reader.GetInt32(0),
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                !reader.IsDBNull(4) && Convert.ToInt32(reader.GetValue(4)) != 0,
                reader.IsDBNull(5) ? null : reader.GetDateTime(5),
                reader.IsDBNull(6) ? null : Bosalt(reader.GetString(6)),
                reader.IsDBNull(7) ? 0 : reader.GetInt32(7)));
        }
        return sonuc;
    }

    /// <summary>
    /// Creates a customer account and returns its id together with the user name that was actually
    /// used. Candidates come from `PortalKullaniciAdi.Adaylar` in the order it yields them. Each
    /// candidate gets its own connection and transaction through `TekDenemeAsync`, so a failed
    /// attempt leaves nothing behind. When every candidate is exhausted,
    /// `PortalHesapAdiUretilemediException` is thrown.
    /// </summary>
    public async Task<(int, string)> OlusturAsync(
        string taban, string cariKod, string gorunenAd, string? srmrkKodu, string sifreHash,
        IReadOnlySet<string> alinanAdAnahtarlari, int acanId, string acanAd, CancellationToken ct = default)
    {
        foreach (var aday in PortalKullaniciAdi.Adaylar(taban, cariKod))
        {
            // `alinanAdAnahtarlari` holds comparison keys from
            // `PortalKullaniciAdi.KarsilastirmaAnahtari`, like the set that `TaraAsync` returns,
            // so names already known to be taken are skipped without a database round trip.
            if (alinanAdAnahtarlari.Contains(PortalKullaniciAdi.KarsilastirmaAnahtari(aday)))
            {
                continue;
            }

            try
            {
                var id = await TekDenemeAsync(aday, cariKod, gorunenAd, srmrkKodu, sifreHash, acanId, acanAd, ct);
                return (id, aday);
            }
            catch (SqlException ex) when (ex.Number is 2601 or 2627)
            {
                // SQL Server errors 2601 and 2627 are duplicate-key violations. A name that became
                // taken after the scan is logged and the loop moves on to the next candidate,
                // while any other error propagates.
                _logger.LogInformation("Portal hesap adı yarışta kapıldı, sonraki aday deneniyor — aday: {Aday}", aday);
            }
        }

        // Reached when no candidate was left, including the case where `Adaylar` yields nothing.
        throw new PortalHesapAdiUretilemediException(taban);
    }

    /// <summary>
    /// Inserts the account row and writes its audit entry in one transaction, and returns the new
    /// id. Any failure, including a duplicate-key error, rolls back and is rethrown to
    /// `OlusturAsync`.
    /// </summary>
    private async Task<int> TekDenemeAsync(
        string aday, string cariKod, string gorunenAd, string? srmrkKodu, string sifreHash,
        int acanId, string acanAd, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            int id;
            using (var cmd = new SqlCommand(HesapEklemeSql, conn, tx) { CommandTimeout = 5 })
            {
                cmd.Parameters.AddWithValue("@ad", aday);
                cmd.Parameters.AddWithValue("@hash", sifreHash);
                // A blank display name falls back to the candidate user name, so `ad_soyad` always
                // gets a non-empty value.
                cmd.Parameters.AddWithValue("@unvan", string.IsNullOrWhiteSpace(gorunenAd) ? aday : gorunenAd);
                cmd.Parameters.AddWithValue("@cari", cariKod);
                // A blank centre code is stored as SQL null rather than as an empty or whitespace
                // string.
                cmd.Parameters.AddWithValue("@srmrk", !string.IsNullOrWhiteSpace(srmrkKodu) ? srmrkKodu : DBNull.Value);
                // The scalar is the id returned by the `OUTPUT` clause of `HesapEklemeSql`.
                id = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
            }

            // The audit detail records the centre only when `srmrkKodu` is non-null; otherwise the
            // detail stays null.
            await LogYazAsync(conn, tx, "olustur", acanId, acanAd, id, aday, cariKod, gorunenAd, ct,
                srmrkKodu == null ? null : "GR sorumluluk merkezi: " + srmrkKodu);
            await tx.CommitAsync(ct);
            return id;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Looks up one cari by exact code for account opening. It returns null when the cari does not
    /// exist, and otherwise the code, the title (empty when null) and the cancelled and hidden
    /// flags, with a null flag read as false.
    /// </summary>
    public async Task<CariHesapAcmaBilgisi?> CariBilgisiAsync(string cariKod, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand("""
            SELECT TOP 1 c.cari_kod, c.cari_unvan1, c.cari_iptal, c.cari_hidden
            FROM dbo.CARI_HESAPLAR c
            WHERE c.cari_kod = @cariKod
            """, conn) { CommandTimeout = 5 };
        cmd.Parameters.AddWithValue("@cariKod", cariKod);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
        {
            return null;
        }

        // The flags go through `Convert.ToInt32`, so both bit and numeric columns map to `bool`.
        return new CariHesapAcmaBilgisi(
            reader.GetString(0),
            reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
            !reader.IsDBNull(2) && Convert.ToInt32(reader.GetValue(2)) != 0,
            !reader.IsDBNull(3) && Convert.ToInt32(reader.GetValue(3)) != 0);
    }

    /// <summary>
    /// Resolves the centre code to its stored spelling. A code found on the cari's own
    /// non-cancelled movements wins (priority 0). Otherwise an active, visible centre definition is
    /// used (priority 1). Both sides are compared after trimming. Blank inputs return null without
    /// a query, and so does no match.
    /// </summary>
    public async Task<string?> SrmrkCozAsync(string cariKod, string srmrkKodu, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(cariKod) || string.IsNullOrWhiteSpace(srmrkKodu))
        {
            return null;
        }

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // `UNION ALL` keeps both sources, and `ORDER BY oncelik` with `TOP 1` picks a movement
        // match before a definition match. Within one priority the order of rows is not fixed.
        using var cmd = new SqlCommand("""
            SELECT TOP 1 kod
            FROM (
                SELECT LTRIM(RTRIM(h.cha_srmrkkodu)) AS kod, 0 AS oncelik
                FROM dbo.CARI_HESAP_HAREKETLERI h
                WHERE h.cha_kod = @cariKod
                  AND h.cha_iptal = 0
                  AND LTRIM(RTRIM(ISNULL(h.cha_srmrkkodu, N''))) = LTRIM(RTRIM(@srmrk))

                UNION ALL

                SELECT LTRIM(RTRIM(s.som_kod)) AS kod, 1 AS oncelik
                FROM dbo.SORUMLULUK_MERKEZLERI s
                WHERE s.som_iptal = 0
                  AND ISNULL(s.som_hidden, 0) = 0
                  AND LTRIM(RTRIM(ISNULL(s.som_kod, N''))) = LTRIM(RTRIM(@srmrk))
            ) x
            ORDER BY oncelik
            """, conn) { CommandTimeout = 15 };
        cmd.Parameters.AddWithValue("@cariKod", cariKod);
        cmd.Parameters.AddWithValue("@srmrk", srmrkKodu);

        // No row gives null from `ExecuteScalarAsync`, and `as string` also maps a database null
        // to null.
        var kod = await cmd.ExecuteScalarAsync(ct) as string;
        return string.IsNullOrEmpty(kod) ? null : kod;
    }

    /// <summary>
    /// Scans users before creation. It collects the comparison keys of names equal to or starting
    /// with `taban` (accent- and case-insensitive), flags a staff account whose key equals the base
    /// name's key, and lists customer accounts already on the same cari with the same centre.
    /// </summary>
    public async Task<PortalHesapTarama> TaraAsync(string taban, string cariKod, string? srmrkKodu, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The third condition pulls in every user on the same cari, whatever its name, so that
        // those accounts can be checked for the same-cari list.
        using var cmd = new SqlCommand("""
            SELECT k.id, k.kullanici_adi, k.rol, k.cari_kod, k.aktif, k.ad_soyad, k.srmrk_kodu
            FROM dbo.APP_KULLANICILAR k
            WHERE k.kullanici_adi COLLATE Latin1_General_CI_AI
                    = @taban COLLATE Latin1_General_CI_AI
               OR k.kullanici_adi COLLATE Latin1_General_CI_AI
                    LIKE @tabanOnek COLLATE Latin1_General_CI_AI ESCAPE '\'
               OR k.cari_kod = @cariKod
            """, conn) { CommandTimeout = 5 };
        cmd.Parameters.AddWithValue("@taban", taban);
        // Only `%` is appended, so any wildcard characters inside `taban` keep their `LIKE`
        // meaning here.
        cmd.Parameters.AddWithValue("@tabanOnek", taban + "%");
        cmd.Parameters.AddWithValue("@cariKod", cariKod);

        // Keys are compared ordinally, because `KarsilastirmaAnahtari` is applied to both sides
        // before comparison.
        var alinan = new HashSet<string>(StringComparer.Ordinal);
        var buCari = new List<PortalHesapOzetDto>();
        // Set only by a non-customer row whose key equals the base name's key; a staff user whose
        // name merely starts with the base does not set it.
        var personelCakismasi = false;
        var tabanAnahtar = PortalKullaniciAdi.KarsilastirmaAnahtari(taban);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var id = reader.GetInt32(0);
            var kullaniciAdi = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            var rol = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
            var satirCariKod = reader.IsDBNull(3) ? null : reader.GetString(3);
            var aktif = !reader.IsDBNull(4) && Convert.ToInt32(reader.GetValue(4)) != 0;
            var adSoyad = reader.IsDBNull(5) ? null : reader.GetString(5);
            var srmrk = reader.IsDBNull(6) ? null : Bosalt(reader.GetString(6));

            // An empty key, for example from a null user name, is left out of the taken set.
            var anahtar = PortalKullaniciAdi.KarsilastirmaAnahtari(kullaniciAdi);
            if (anahtar.Length > 0)
            {
                alinan.Add(anahtar);
            }

            // Any role other than the customer role, compared case-insensitively, counts as staff
            // for the clash check.
            var musteri = string.Equals(rol, MusteriRol, StringComparison.OrdinalIgnoreCase);
            if (!musteri && string.Equals(anahtar, tabanAnahtar, StringComparison.Ordinal))
            {
                personelCakismasi = true;
            }

            // The cari is matched with `DbCollation.Comparer`. The centre goes through `SrmrkAyni`
            // against the stored value after `Bosalt`, so a stored blank centre counts as no
            // centre.
            if (musteri && satirCariKod != null
                && DbCollation.Comparer.Equals(satirCariKod, cariKod)
                && SrmrkAyni(srmrk, srmrkKodu))
            {
                buCari.Add(new PortalHesapOzetDto(id, kullaniciAdi, adSoyad, aktif, srmrk, null));
            }
        }

        return new PortalHesapTarama(alinan, buCari, personelCakismasi);
    }

    /// <summary>
    /// Null equals null, so two accounts without a centre are the same slot, while a null and a
    /// non-null are different. Two non-null codes are compared with `DbCollation.Comparer`.
    /// </summary>
    private static bool SrmrkAyni(string? a, string? b)
    {
        if (a == null && b == null)
        {
            return true;
        }
        if (a == null || b == null)
        {
            return false;
        }
        return DbCollation.Comparer.Equals(a, b);
    }

    /// <summary>
    /// Previews the caris an account bound to `cariKod` would see: the cari itself plus active,
    /// visible caris with the same trimmed tax number, excluding the GR prefix. This mirrors branch
    /// (B) of `CarilerSql` without the extra-tax-number and GR-centre paths. A cancelled or hidden
    /// bound cari leaves `mkb` empty, and the result is then empty.
    /// </summary>
    public async Task<IReadOnlyList<PortalHesapCariDto>> GorulecekCarilerAsync(string cariKod, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The `ORDER BY` puts the bound cari first and then sorts the rest by code. Tax numbers
        // that are blank or one repeated character add nothing beyond the bound cari.
        using var cmd = new SqlCommand("""
            SELECT mck.cari_kod, ISNULL(mck.cari_unvan1, N'')
            FROM dbo.CARI_HESAPLAR mck
            CROSS JOIN (
                SELECT TOP 1
                       LTRIM(RTRIM(ISNULL(kc.cari_vdaire_no, N''))) AS vno,
                       kc.cari_kod                                  AS bagli_kod
                FROM dbo.CARI_HESAPLAR kc
                WHERE kc.cari_kod = @cariKod
                  AND kc.cari_iptal = 0
                  AND kc.cari_hidden = 0
            ) mkb
            WHERE mck.cari_iptal = 0
              AND mck.cari_hidden = 0
              AND mck.cari_kod NOT LIKE '120.20.0001%'
              AND (
                    mck.cari_kod = mkb.bagli_kod
                 OR (
                      mkb.vno <> N''
                      AND REPLACE(mkb.vno, LEFT(mkb.vno, 1), N'') <> N''
                      AND LTRIM(RTRIM(ISNULL(mck.cari_vdaire_no, N''))) = mkb.vno
                    )
              )
            ORDER BY CASE WHEN mck.cari_kod = mkb.bagli_kod THEN 0 ELSE 1 END, mck.cari_kod
            """, conn) { CommandTimeout = 10 };
        cmd.Parameters.AddWithValue("@cariKod", cariKod);

        var sonuc = new List<PortalHesapCariDto>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            sonuc.Add(new PortalHesapCariDto(reader.GetString(0), reader.GetString(1)));
        }
        return sonuc;
    }

    /// <summary>
    /// Loads a customer account by id as a write target. It returns null for ids that are not
    /// customers or have no cari, while passive accounts are still returned.
    /// </summary>
    public async Task<PortalHesapHedef?> HesapGetirAsync(int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // `TOP 1` with the `LEFT JOIN` keeps one row even when the cari is missing, in which case
        // the title comes back as an empty string.
        using var cmd = new SqlCommand("""
            SELECT TOP 1 k.id, k.kullanici_adi, k.ad_soyad, k.cari_kod, k.aktif,
                   ISNULL(c.cari_unvan1, N'') AS cari_unvan,
                   k.srmrk_kodu
            FROM dbo.APP_KULLANICILAR k
            LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = k.cari_kod
            WHERE k.id = @id AND k.rol = N'musteri' AND k.cari_kod IS NOT NULL
            """, conn) { CommandTimeout = 5 };
        cmd.Parameters.AddWithValue("@id", kullaniciId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
        {
            return null;
        }

        // The argument order differs from the column order: the title at index 5 is passed before
        // the active flag at index 4. The centre is normalised with `Bosalt`.
        return new PortalHesapHedef(
            reader.GetInt32(0),
            reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
            reader.IsDBNull(2) ? null : reader.GetString(2),
            reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
            reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
            !reader.IsDBNull(4) && Convert.ToInt32(reader.GetValue(4)) != 0,
            reader.IsDBNull(6) ? null : Bosalt(reader.GetString(6)));
    }

    /// <summary>
    /// Trims the value and maps null, empty or whitespace-only input to null. For example, `" SM1
    /// "` becomes `SM1`, and `"  "` becomes null.
    /// </summary>
    private static string? Bosalt(string? deger)
    {
        var kirpilmis = deger?.Trim();
        return string.IsNullOrEmpty(kirpilmis) ? null : kirpilmis;
    }

    /// <summary>
    /// Lists the caris for one tax number by running `VergiNoCariSecimi` ordered by cari code; a
    /// tax number that matches nothing returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<PortalHesapCariDto>> VergiNoCarileriAsync(string vergiNo, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The `ORDER BY` is appended here because the shared selection text ends without one.
        using var cmd = new SqlCommand(VergiNoCariSecimi + " ORDER BY c.cari_kod", conn) { CommandTimeout = 15 };
        cmd.Parameters.AddWithValue("@vno", vergiNo);

        var sonuc = new List<PortalHesapCariDto>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            sonuc.Add(new PortalHesapCariDto(reader.GetString(0), reader.GetString(1)));
        }
        return sonuc;
    }

    /// <summary>
    /// Lists an account's active extra tax numbers, each with its matching caris. The numbers are
    /// read completely first, and the caris are fetched afterwards with one `VergiNoCarileriAsync`
    /// call, on its own connection, per number.
    /// </summary>
    public async Task<IReadOnlyList<PortalHesapVergiNoDto>> VergiNolariListeleAsync(int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);

        // Buffering the rows lets the first reader close before the follow-up queries run.
        var satirlar = new List<(string VergiNo, string? Aciklama)>();
        using (var cmd = new SqlCommand("""
            SELECT LTRIM(RTRIM(v.vergi_no)), v.aciklama
            FROM dbo.APP_KULLANICI_VERGI_NOLARI v
            WHERE v.kullanici_id = @id AND v.aktif = 1
            ORDER BY v.vergi_no
            """, conn) { CommandTimeout = 10 })
        {
            cmd.Parameters.AddWithValue("@id", kullaniciId);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                satirlar.Add((reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1)));
            }
        }

        // The calls run one after another, so the result keeps the tax-number order from the
        // query.
        var sonuc = new List<PortalHesapVergiNoDto>();
        foreach (var (vergiNo, aciklama) in satirlar)
        {
            sonuc.Add(new PortalHesapVergiNoDto(vergiNo, aciklama, await VergiNoCarileriAsync(vergiNo, ct)));
        }
        return sonuc;
    }

    /// <summary>
    /// Adds a tax number to a customer account, or reactivates it. An existing row of the account
    /// is set active again, and a null description keeps the old one. A new row is inserted only
    /// when the id is a customer account. When neither statement touches a row,
    /// `PortalHesapBulunamadiException` is thrown.
    /// </summary>
    public async Task VergiNoEkleAsync(
        PortalHesapHedef hedef, string vergiNo, string? aciklama, int acanId, string acanAd,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(hedef);

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            int etkilenen;
            // `IF @@ROWCOUNT = 0` must follow the `UPDATE` directly. `ExecuteNonQueryAsync` adds
            // up the counts of both statements, so the result is 1 in either path and 0 only when
            // nothing changed.
            using (var cmd = new SqlCommand("""
                UPDATE dbo.APP_KULLANICI_VERGI_NOLARI
                SET aktif = 1, aciklama = ISNULL(@aciklama, aciklama)
                WHERE kullanici_id = @kul AND vergi_no = @vno;

                IF @@ROWCOUNT = 0
                    INSERT INTO dbo.APP_KULLANICI_VERGI_NOLARI
                        (kullanici_id, vergi_no, aciklama, ekleyen)
                    SELECT @kul, @vno, @aciklama, @acanAd
                    WHERE EXISTS (SELECT 1 FROM dbo.APP_KULLANICILAR
                                  WHERE id = @kul AND rol = N'musteri');
                """, conn, tx) { CommandTimeout = 10 })
            {
                cmd.Parameters.AddWithValue("@kul", hedef.Id);
                cmd.Parameters.AddWithValue("@vno", vergiNo);
                cmd.Parameters.AddWithValue("@aciklama", (object?)aciklama ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@acanAd", (object?)acanAd ?? DBNull.Value);
                etkilenen = await cmd.ExecuteNonQueryAsync(ct);
            }

            // Zero means no existing row and no customer account with that id, so nothing was
            // written.
            if (etkilenen == 0)
            {
                await tx.RollbackAsync(ct);
                throw new PortalHesapBulunamadiException();
            }

            await LogYazAsync(conn, tx, "vkn-ekle", acanId, acanAd, hedef.Id, hedef.KullaniciAdi,
                hedef.CariKod, hedef.GorunenAd, ct, vergiNo);
            await tx.CommitAsync(ct);
        }
        catch (PortalHesapBulunamadiException)
        {
            // Rollback has already run, so the exception passes through unchanged instead of
            // reaching the general rollback below.
            throw;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Soft-deletes one tax number by clearing `aktif`. It returns false when there was no active
    /// row to clear, and only a real change is logged.
    /// </summary>
    public async Task<bool> VergiNoKaldirAsync(
        PortalHesapHedef hedef, string vergiNo, int acanId, string acanAd, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(hedef);

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            int etkilenen;
            // The `aktif = 1` condition makes removing a number that is already inactive return 0,
            // so a repeated removal returns false and writes no audit row.
            using (var cmd = new SqlCommand("""
                UPDATE dbo.APP_KULLANICI_VERGI_NOLARI
                SET aktif = 0
                WHERE kullanici_id = @kul AND vergi_no = @vno AND aktif = 1;
                """, conn, tx) { CommandTimeout = 10 })
            {
                cmd.Parameters.AddWithValue("@kul", hedef.Id);
                cmd.Parameters.AddWithValue("@vno", vergiNo);
                etkilenen = await cmd.ExecuteNonQueryAsync(ct);
            }

            // Nothing matched: the transaction is closed and false is reported instead of
            // throwing.
            if (etkilenen == 0)
            {
                await tx.RollbackAsync(ct);
                return false;
            }

            await LogYazAsync(conn, tx, "vkn-kaldir", acanId, acanAd, hedef.Id, hedef.KullaniciAdi,
                hedef.CariKod, hedef.GorunenAd, ct, vergiNo);
            await tx.CommitAsync(ct);
            return true;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Stores a new password hash for an active customer account, forces a change at the next
    /// login, revokes all of the account's tokens, and writes an audit row, all in one transaction.
    /// A missing, staff or passive target throws `PortalHesapBulunamadiException`.
    /// </summary>
    public async Task SifreYenileAsync(
        PortalHesapHedef hedef, string sifreHash, int acanId, string acanAd, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            int etkilenen;
            // Uses `SifreYenilemeSql`, whose `rol` and `aktif` conditions decide whether any row
            // is updated.
            using (var cmd = new SqlCommand(SifreYenilemeSql, conn, tx) { CommandTimeout = 5 })
            {
                cmd.Parameters.AddWithValue("@hash", sifreHash);
                cmd.Parameters.AddWithValue("@id", hedef.Id);
                etkilenen = await cmd.ExecuteNonQueryAsync(ct);
            }

            if (etkilenen == 0)
            {
                await tx.RollbackAsync(ct);
                throw new PortalHesapBulunamadiException();
            }

            // Revocation runs only after the update succeeded and inside the same transaction, so
            // tokens are revoked only if the new hash is committed.
            await _tokenRepository.RevokeAllForUserAsync(hedef.Id, conn, tx, ct);
            await LogYazAsync(conn, tx, "sifre-yenile", acanId, acanAd, hedef.Id, hedef.KullaniciAdi,
                hedef.CariKod, hedef.GorunenAd, ct);
            await tx.CommitAsync(ct);
        }
        catch (PortalHesapBulunamadiException)
        {
            throw;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Assigns a responsibility centre to a customer account bound to a GR cari. It also overwrites
    /// the account's `ad_soyad` with the code, revokes the account's tokens, and logs the change
    /// from the old centre to the new one.
    /// </summary>
    public async Task SrmrkYazAsync(
        PortalHesapHedef hedef, string srmrkKodu, string grOnek, int acanId, string acanAd,
        CancellationToken ct = default)
    {
        // Built before any connection is opened, so a blank `grOnek` throws `ArgumentException`
        // without touching the database.
        var grDesen = GrOnekDeseni(grOnek);

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            int etkilenen;
            // Zero rows means the id is not a customer account or its cari code does not start
            // with the given GR prefix. Both cases throw `PortalHesapBulunamadiException` below.
            using (var cmd = new SqlCommand(SrmrkYazmaSql, conn, tx) { CommandTimeout = 5 })
            {
                cmd.Parameters.AddWithValue("@srmrk", srmrkKodu);
                cmd.Parameters.AddWithValue("@id", hedef.Id);
                cmd.Parameters.AddWithValue("@grDesen", grDesen);
                etkilenen = await cmd.ExecuteNonQueryAsync(ct);
            }

            if (etkilenen == 0)
            {
                await tx.RollbackAsync(ct);
                throw new PortalHesapBulunamadiException();
            }

            // Tokens are revoked in the same transaction as the centre change, so no token
            // survives a committed reassignment.
            await _tokenRepository.RevokeAllForUserAsync(hedef.Id, conn, tx, ct);
            // The new centre is passed as the logged title, and the detail reads, for example,
            // `(merkezsiz) -> SM1` when the account had no centre before.
            await LogYazAsync(conn, tx, "srmrk-ata", acanId, acanAd, hedef.Id, hedef.KullaniciAdi,
                hedef.CariKod, srmrkKodu, ct, (hedef.SrmrkKodu ?? "(merkezsiz)") + " -> " + srmrkKodu);
            await tx.CommitAsync(ct);
        }
        catch (PortalHesapBulunamadiException)
        {
            throw;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Turns a customer account on or off. Deactivation also revokes all of its tokens, while
    /// activation leaves tokens as they are. Either way the audit row records `aktiflestir` or
    /// `pasiflestir` in the same transaction.
    /// </summary>
    public async Task AktiflikDegistirAsync(
        PortalHesapHedef hedef, bool aktif, int acanId, string acanAd, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(hedef);

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            int etkilenen;
            // The role condition makes staff ids update nothing, and that count of 0 leads to
            // `PortalHesapBulunamadiException`. Setting the current value again still counts as an
            // updated row.
            using (var cmd = new SqlCommand(
                "UPDATE dbo.APP_KULLANICILAR SET aktif = @aktif WHERE id = @id AND rol = N'musteri';",
                conn, tx) { CommandTimeout = 5 })
            {
                cmd.Parameters.AddWithValue("@aktif", aktif ? 1 : 0);
                cmd.Parameters.AddWithValue("@id", hedef.Id);
                etkilenen = await cmd.ExecuteNonQueryAsync(ct);
            }

            if (etkilenen == 0)
            {
                await tx.RollbackAsync(ct);
                throw new PortalHesapBulunamadiException();
            }

            // Revocation happens only on deactivation and inside the transaction, so a rollback
            // keeps both the flag and the tokens unchanged.
            if (!aktif)
            {
                await _tokenRepository.RevokeAllForUserAsync(hedef.Id, conn, tx, ct);
            }

            await LogYazAsync(conn, tx, aktif ? "aktiflestir" : "pasiflestir", acanId, acanAd, hedef.Id,
                hedef.KullaniciAdi, hedef.CariKod, hedef.GorunenAd, ct);
            await tx.CommitAsync(ct);
        }
        catch (PortalHesapBulunamadiException)
        {
            throw;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }
}
