/*
 * Answers authorization questions for a signed-in identity (may this user see a given cari, GR
 * firm or plasiyer) and looks up user-linked values, all by running parameterized SQL Server
 * queries. The public CanAccess methods first branch on identity.Scope: some scopes get a fixed
 * answer, others delegate to protected virtual ownership queries keyed by identity.KullaniciId.
 * MerkezCozAsync resolves a customer's service centre for GR carileri, either by checking a
 * client-supplied choice or by asking GetMusteriSrmrkAsync. Each query opens its own connection
 * from the shared factory and disposes it, so no state is kept between calls.
 */
using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Scope strings are matched exactly and case-sensitively by the switch statements; any scope not
/// listed falls to default and is denied.
/// </summary>
public class AuthScopeService : IAuthScopeService
{
    private readonly SqlConnectionFactory _connectionFactory;

    public AuthScopeService(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<bool> CanAccessCariAsync(string cariKod, TokenValidationResult identity, CancellationToken ct = default)
    {
        // A null, empty or whitespace code is denied before any scope check or database call.
        if (string.IsNullOrWhiteSpace(cariKod)) return false;

        switch (identity.Scope)
        {
            case "sales:yonetici":
            case "sales:gelistirici":
            case "sales:muhasebeci":
                return true;

            // Depocu is denied here, but CanAccessCariEkraniAsync and CanAccessGRFirmaAsync grant
            // it before reaching this switch.
            case "sales:depocu":
                return false;

            case "sales:plasiyer":
            case "sales:mudur":
                // Plasiyer and müdür both pass only when the cari's representative code is one of
                // the user's own codes, so müdür has no wider reach here than a plasiyer.
                return await IsPlasiyerOwnerAsync(identity.KullaniciId, cariKod, ct);

            // Customer accounts are checked against the cari set the user may act for, not only
            // the single cari linked to the user row.
            case "customer:self":
                return await IsKendiCarisiAsync(identity.KullaniciId, cariKod, ct);

            default:
                return false;
        }
    }

    public async Task<bool> CanAccessCariEkraniAsync(string cariKod, TokenValidationResult identity, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(cariKod)) return false;

        // Müdür pilot kapsamı: 320% carileri tüm ekranlara açık
        if (identity.Scope == "sales:mudur" &&
            cariKod.StartsWith("320", StringComparison.Ordinal))
            return true;

        // Depocu tüm carilerin stok/bakiye/GR ekranlarına erişebilir
        if (identity.Scope == "sales:depocu")
            return true;

        // Every other case, including müdür for codes outside the 320 prefix, gets the same answer
        // as CanAccessCariAsync.
        return await CanAccessCariAsync(cariKod, identity, ct);
    }

    /// <summary>
    /// Same scope table as CanAccessCariAsync except that depocu is allowed and customer:self has
    /// no case, so customers fall to default and are denied.
    /// </summary>
    public async Task<bool> CanAccessGRFirmaAsync(string cariKod, TokenValidationResult identity, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(cariKod)) return false;

        switch (identity.Scope)
        {
            case "sales:yonetici":
            case "sales:gelistirici":
            case "sales:muhasebeci":
                return true;

            case "sales:depocu":
                return true;

            case "sales:plasiyer":
            case "sales:mudur":
                return await IsPlasiyerOwnerAsync(identity.KullaniciId, cariKod, ct);

            default:
                return false;
        }
    }

    public async Task<bool> CanAccessPlasiyerAsync(string plasiyer, TokenValidationResult identity, CancellationToken ct = default)
    {
        // The argument is a plasiyer (representative) code, not a cari code; ownership is checked
        // by IsPlasiyerKoduOwnerAsync.
        if (string.IsNullOrWhiteSpace(plasiyer)) return false;

        switch (identity.Scope)
        {
            case "sales:yonetici":
            case "sales:gelistirici":
            case "sales:muhasebeci":
                return true;

            case "sales:depocu":
                return false;

            case "sales:plasiyer":
            case "sales:mudur":
                return await IsPlasiyerKoduOwnerAsync(identity.KullaniciId, plasiyer, ct);

            default:
                return false;
        }
    }

    /// <summary>
    /// True when the cari exists, is not cancelled and its cari_temsilci_kodu equals one of the
    /// user's comma-separated temsilci codes after trimming, compared with Turkish_CI_AI so case
    /// and accents are ignored. Example: temsilci_kodu "P01, p02" yields "P01" and "p02", so a cari
    /// with representative "P02" matches. An inactive user or an empty list gives no codes, so the
    /// answer is false.
    /// </summary>
    protected virtual async Task<bool> IsPlasiyerOwnerAsync(
        int kullaniciId, string cariKod, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(@"
            SELECT TOP 1 1
            FROM dbo.CARI_HESAPLAR c
            WHERE c.cari_kod = @cariKod
              AND c.cari_iptal = 0
              AND c.cari_temsilci_kodu COLLATE Turkish_CI_AI IN (
                SELECT LTRIM(RTRIM(s.value)) COLLATE Turkish_CI_AI
                FROM APP_KULLANICILAR k
                CROSS APPLY STRING_SPLIT(k.temsilci_kodu, ',') s
                WHERE k.id = @kullaniciId AND k.aktif = 1
                  AND LTRIM(RTRIM(s.value)) <> ''
              )", conn);
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
        cmd.Parameters.AddWithValue("@cariKod", cariKod);

        // ExecuteScalarAsync returns null when the query yields no row, so any row means access.
        return (await cmd.ExecuteScalarAsync(ct)) != null;
    }

    protected virtual async Task<bool> IsKendiCarisiAsync(
        int kullaniciId, string cariKod, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // In the tax-number branches, REPLACE(vno, LEFT(vno,1), '') <> '' drops numbers made of
        // one repeated character: "1111111111" becomes empty and matches nothing, while
        // "1234567890" leaves "234567890" and is used.
        await using var cmd = new SqlCommand(@"
            SELECT TOP 1 1
            FROM (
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
                --     olarak kapalı — GR carilerinin hepsi aynı firmanın (ORNEK TIC) kopyası ve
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
          )) km
            WHERE km.cari_kod = @cariKod", conn);
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
        cmd.Parameters.AddWithValue("@cariKod", cariKod);

        return (await cmd.ExecuteScalarAsync(ct)) != null;
    }

    /// <summary>
    /// Unlike IsPlasiyerOwnerAsync, no cari row is involved: the given code is trimmed and compared
    /// directly with each trimmed entry of the user's list under Turkish_CI_AI.
    /// </summary>
    protected virtual async Task<bool> IsPlasiyerKoduOwnerAsync(
        int kullaniciId, string plasiyer, CancellationToken ct)
    {
        // Plasiyer kodu kullanıcının temsilci_kodu listesinde mi?
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(@"
            SELECT TOP 1 1
            FROM APP_KULLANICILAR k
            CROSS APPLY STRING_SPLIT(k.temsilci_kodu, ',') s
            WHERE k.id = @kullaniciId AND k.aktif = 1
              AND LTRIM(RTRIM(s.value)) <> ''
              AND LTRIM(RTRIM(s.value)) COLLATE Turkish_CI_AI
                  = LTRIM(RTRIM(@plasiyer)) COLLATE Turkish_CI_AI", conn);
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
        cmd.Parameters.AddWithValue("@plasiyer", plasiyer);

        return (await cmd.ExecuteScalarAsync(ct)) != null;
    }

    /// <summary>
    /// Returns the centre resolved by the shared query text in MusteriSrmrkSuzgeci for this user
    /// and cari; the parameter names added below must match that query. Codes outside the
    /// 120.20.0001 prefix return null without touching the database.
    /// </summary>
    public virtual async Task<string?> GetMusteriSrmrkAsync(int kullaniciId, string cariKod, CancellationToken ct = default)
    {
        // Şube merkezi yalnız GR (120.20.0001) carilerinde çözülür.
        if (string.IsNullOrWhiteSpace(cariKod)
            || !cariKod.StartsWith("120.20.0001", StringComparison.Ordinal))
            return null;

        // The connection is opened outside the try, so connection failures propagate to the
        // caller; only the query itself is covered by the 207 handler.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        try
        {
            // A 5-second timeout bounds this lookup.
            await using var cmd = new SqlCommand(MusteriSrmrkSuzgeci.HesapSrmrkSecenSorgu, conn)
            {
                CommandTimeout = 5,
            };
            cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
            cmd.Parameters.AddWithValue("@cariKod", cariKod);
            // Two fixed marker strings, each starting with control character U+0001, are passed
            // for the query to use; their handling is defined in the query text.
            cmd.Parameters.AddWithValue("@eslesmeyen", "\u0001<izinsiz>");
            cmd.Parameters.AddWithValue("@coklu", "\u0001<coklu>");

            var sonuc = await cmd.ExecuteScalarAsync(ct);
            // Only a non-empty string is returned; DBNull, a non-string or an empty string all
            // become null.
            return sonuc is string ham && ham.Length > 0 ? ham : null;
        }
        catch (SqlException e) when (e.Number == 207)
        {
            // Şube kolonu henüz yok — sessiz fallback
            return null;
        }
    }

    /// <summary>
    /// The result carries a centre and two flags: the first flag is set only when no client choice
    /// was given and SecimGerekli reports that a choice is needed, the second only when the
    /// client's choice was rejected. Non-GR or empty codes give a null centre with both flags off.
    /// </summary>
    public async Task<MusteriMerkezSonucu> MerkezCozAsync(
        int kullaniciId, string? cariKod, string? istemciSecimi, CancellationToken ct = default)
    {
        // Yalnız GR carilerinde merkez seçimi söz konusu; istemcinin seçtiği
        // merkez, bu hesaba izinli olup olmadığı sorgulanarak kabul edilir.
        if (string.IsNullOrWhiteSpace(cariKod)
            || !cariKod.StartsWith("120.20.0001", StringComparison.Ordinal))
            return new MusteriMerkezSonucu(null, false, false);

        if (!string.IsNullOrWhiteSpace(istemciSecimi))
        {
            // The choice is trimmed before the permission check, so " SM01 " is checked and
            // returned as "SM01".
            var secim = istemciSecimi.Trim();
            var izinli = await SecilenMerkezIzinliMiAsync(kullaniciId, cariKod, secim, ct);
            return izinli
                ? new MusteriMerkezSonucu(secim, false, false)
                : new MusteriMerkezSonucu(null, false, true);
        }

        // Without a client choice the centre comes from GetMusteriSrmrkAsync, which can return
        // null; SecimGerekli decides whether that value means the client must pick one.
        var srmrk = await GetMusteriSrmrkAsync(kullaniciId, cariKod, ct);
        return MusteriSrmrkSuzgeci.SecimGerekli(srmrk)
            ? new MusteriMerkezSonucu(null, true, false)
            : new MusteriMerkezSonucu(srmrk, false, false);
    }

    /// <summary>
    /// Allowed only when the shared SecilenIzinliMi query returns a value that converts to 1; no
    /// row, NULL or any other number means not allowed.
    /// </summary>
    protected virtual async Task<bool> SecilenMerkezIzinliMiAsync(
        int kullaniciId, string cariKod, string secilen, CancellationToken ct)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        try
        {
            await using var cmd = new SqlCommand(MusteriSrmrkSuzgeci.SecilenIzinliMi, conn)
            {
                CommandTimeout = 5,
            };
            cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
            cmd.Parameters.AddWithValue("@cariKod", cariKod);
            cmd.Parameters.AddWithValue("@secilenSrmrk", secilen);

            var sonuc = await cmd.ExecuteScalarAsync(ct);
            return sonuc != null && sonuc is not DBNull && Convert.ToInt32(sonuc) == 1;
        }
        catch (SqlException e) when (e.Number == 207)
        {
            // Şube kolonu henüz yok — seçim izinli sayılmaz
            return false;
        }
    }

    /// <summary>
    /// Returns the raw comma-separated temsilci_kodu text without splitting or trimming; null when
    /// the user is inactive, missing or the column is NULL.
    /// </summary>
    public async Task<string?> GetTemsilciKodlariAsync(int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(
            "SELECT temsilci_kodu FROM APP_KULLANICILAR WHERE id = @kullaniciId AND aktif = 1", conn);
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);

        var result = await cmd.ExecuteScalarAsync(ct);
        return result == null || result is DBNull ? null : result.ToString();
    }

    /// <summary>
    /// A whitespace-only value is treated as absent and returned as null, the same as a missing
    /// user or a NULL column.
    /// </summary>
    public async Task<string?> GetBeyazKagitKendiKoduAsync(int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        try
        {
            await using var cmd = new SqlCommand(
                "SELECT bk_kendi_satici_kodu FROM APP_KULLANICILAR WHERE id = @kullaniciId AND aktif = 1", conn);
            cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);

            var result = await cmd.ExecuteScalarAsync(ct);
            var degeri = result == null || result is DBNull ? null : result.ToString();
            return string.IsNullOrWhiteSpace(degeri) ? null : degeri;
        }
        catch (SqlException ex) when (ex.Number == 207)
        {
            // Migration uygulanmadı — sessiz fallback
            return null;
        }
    }

    public async Task<string?> GetKullaniciAdiAsync(int kullaniciId, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(
            "SELECT kullanici_adi FROM APP_KULLANICILAR WHERE id = @kullaniciId AND aktif = 1", conn);
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);

        var result = await cmd.ExecuteScalarAsync(ct);
        return result == null || result is DBNull ? null : result.ToString();
    }

    /// <summary>
    /// Returns each active user, other than the müdür, who shares at least one trimmed, non-empty
    /// temsilci code with the müdür under Turkish_CI_AI. If the müdür is inactive or has no codes
    /// the list is empty.
    /// </summary>
    public virtual async Task<IReadOnlyList<int>> GetEkipKullaniciIdleriAsync(
        int mudurId, CancellationToken ct = default)
    {
        // Müdürle en az bir plasiyer kodunu paylaşan aktif kullanıcılar
        // (müdürün kendisi hariç).
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(EkipUyeSql(hedefKosulu: false), conn);
        cmd.Parameters.AddWithValue("@mudurId", mudurId);

        var liste = new List<int>();
        // DISTINCT in the query keeps a user who shares several codes from being listed more than
        // once.
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            liste.Add(r.GetInt32(0));
        return liste;
    }

    public virtual async Task<bool> IsEkipUyesiAsync(
        int mudurId, int hedefKullaniciId, CancellationToken ct = default)
    {
        // A non-positive id or the müdür's own id is rejected without a query, matching the k.id
        // <> @mudurId rule in the SQL.
        if (hedefKullaniciId <= 0 || hedefKullaniciId == mudurId) return false;

        // Hedef kullanıcı müdürün ekibinde mi — ekip listesiyle aynı koşul.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Uses the same SQL as the team list with an extra k.id = @hedefId filter, so both methods
        // always agree on who is in the team.
        await using var cmd = new SqlCommand(EkipUyeSql(hedefKosulu: true), conn);
        cmd.Parameters.AddWithValue("@mudurId", mudurId);
        cmd.Parameters.AddWithValue("@hedefId", hedefKullaniciId);

        return (await cmd.ExecuteScalarAsync(ct)) != null;
    }

    /// <summary>
    /// Only the boolean switches the SQL text; ids stay as parameters. Example: müdür codes
    /// "P01,P02" and user codes "p02 ,X9" share "P02" under case-insensitive collation, so that
    /// user is a member.
    /// </summary>
    private static string EkipUyeSql(bool hedefKosulu) => $@"
SELECT {(hedefKosulu ? "TOP 1 1" : "DISTINCT k.id")}
FROM APP_KULLANICILAR k
CROSS APPLY STRING_SPLIT(k.temsilci_kodu, ',') s
WHERE k.aktif = 1 AND k.id <> @mudurId{(hedefKosulu ? " AND k.id = @hedefId" : "")}
  AND LTRIM(RTRIM(s.value)) <> ''
  AND LTRIM(RTRIM(s.value)) COLLATE Turkish_CI_AI IN (
      SELECT LTRIM(RTRIM(ms.value)) COLLATE Turkish_CI_AI
      FROM APP_KULLANICILAR mk
      CROSS APPLY STRING_SPLIT(mk.temsilci_kodu, ',') ms
      WHERE mk.id = @mudurId AND mk.aktif = 1 AND LTRIM(RTRIM(ms.value)) <> ''
  )";
}
