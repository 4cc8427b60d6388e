/*
 * Stores check books (karne) and the marks on their individual leaves in SQL Server, and pulls
 * candidate checks from ODEME_EMIRLERI for matching against those books. Each public method opens
 * its own connection from the injected factory and disposes it before returning. Inserting a book
 * and writing a leaf mark run inside a transaction. Reads, inserts, leaf writes and soft deletes
 * turn a SqlException with one of three listed error numbers into CekKarneTablosuYokException. Any
 * other exception passes through unchanged.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public sealed class CekKarneRepository : ICekKarneRepository
{
    private readonly SqlConnectionFactory _connectionFactory;
    /// <summary>
    /// These values are in seconds, because SqlCommand.CommandTimeout is measured in seconds. The
    /// candidate query scans payment orders with joins, so it gets double the normal timeout.
    /// </summary>
    private const int Zamanasimi = 15;
    private const int AdayZamanasimi = 30;

    /// <summary>
    /// The batch returns two result sets, books first and leaf marks second, and VeriGetirAsync
    /// reads them in that order. Because of the join, leaf marks of soft-deleted books are left out
    /// even though their rows still exist.
    /// </summary>
    internal const string VeriSql = @"
SET NOCOUNT ON;
SELECT id, firma, banka, onek, ilk_no, adet, mikro_izle, borclu_oneki, aciklama
FROM dbo.APP_CEK_KARNE
WHERE silindi = 0
ORDER BY id;

SELECT y.karne_id, y.sira, y.durum, y.notu
FROM dbo.APP_CEK_KARNE_YAPRAK y
JOIN dbo.APP_CEK_KARNE k ON k.id = y.karne_id
WHERE k.silindi = 0
ORDER BY y.karne_id, y.sira;";

    /// <summary>
    /// Aday çekler: iptal edilmemiş, numarası dolu ODEME_EMIRLERI kayıtları.
    /// Tip 2 her zaman, Tip 0/1 yalnızca borçlu öneki eşleşirse ({OnekDali}).
    /// Bulunduğu cari ünvanı ve banka adı LEFT JOIN ile gelir.
    /// </summary>
    internal const string AdayCekSqlSablonu = @"
SELECT sck.sck_Guid, sck.sck_tip, sck.sck_sonpoz, sck.sck_no, sck.sck_borclu, sck.sck_banka_adres1, bn.ban_ismi,
       sck.sck_tutar, sck.sck_vade, ch.cari_unvan1 AS nerede_unvan
FROM dbo.ODEME_EMIRLERI sck
LEFT JOIN dbo.CARI_HESAPLAR ch
    ON sck.sck_nerede_cari_cins = 0
   AND ch.cari_kod = sck.sck_nerede_cari_kodu
LEFT JOIN dbo.BANKALAR bn
    ON sck.sck_sahip_cari_cins = 2
   AND bn.ban_kod = sck.sck_sahip_cari_kodu
WHERE sck.sck_iptal = 0
  AND sck.sck_no <> N''
  AND (sck.sck_tip = 2{OnekDali})";
    /// <summary>
    /// This fragment replaces {OnekDali} in the candidate query, and its {LIKE} placeholder is
    /// filled with the OR-joined LIKE tests.
    /// </summary>
    internal const string AdayCekOnekDaliSablonu = " OR (sck.sck_tip IN (0, 1) AND ({LIKE}))";

    /// <summary>
    /// Borçlu öneklerinden LIKE dalını kurar.
    /// Önek yoksa dal düşer ve yalnızca Tip 2 kayıtlar kalır.
    /// </summary>
    internal static string AdayCekSql(int onekSayisi)
    {
        // A count of zero or less removes the placeholder entirely, leaving just "(sck.sck_tip =
        // 2)".
        if (onekSayisi <= 0)
            return AdayCekSqlSablonu.Replace("{OnekDali}", "", StringComparison.Ordinal);

        // With onekSayisi = 2 this produces "sck.sck_borclu LIKE @o0 OR sck.sck_borclu LIKE @o1".
        // The WHERE clause then ends "(sck.sck_tip = 2 OR (sck.sck_tip IN (0, 1) AND (...)))". The
        // @o{i} names must match the parameters added in AdayCekleriGetirAsync.
        string likeler = string.Join(" OR ",
            Enumerable.Range(0, onekSayisi).Select(i => $"sck.sck_borclu LIKE @o{i}"));
        var dal = AdayCekOnekDaliSablonu.Replace("{LIKE}", likeler, StringComparison.Ordinal);
        return AdayCekSqlSablonu.Replace("{OnekDali}", dal, StringComparison.Ordinal);
    }

    /// <summary>
    /// UPDLOCK with HOLDLOCK keeps these rows, and the range they cover, locked until the
    /// transaction ends. A concurrent insert running the same read waits, so two inserts cannot
    /// both pass the overlap check against the same snapshot.
    /// </summary>
    internal const string EkleKilitliOkumaSql = @"
SELECT id, firma, banka, onek, ilk_no, adet, mikro_izle, borclu_oneki, aciklama
FROM dbo.APP_CEK_KARNE WITH (UPDLOCK, HOLDLOCK)
WHERE silindi = 0;";

    /// <summary>
    /// OUTPUT inserted.id returns the new identity as a single scalar, which KarneEkleAsync reads
    /// with ExecuteScalarAsync.
    /// </summary>
    internal const string EkleSql = @"
SET NOCOUNT ON;
INSERT INTO dbo.APP_CEK_KARNE
    (firma, banka, onek, ilk_no, adet, mikro_izle, borclu_oneki, aciklama, olusturan_id, olusturan_adi)
OUTPUT inserted.id
VALUES
    (@firma, @banka, @onek, @ilkNo, @adet, @mikroIzle, @borcluOneki, @aciklama, @uid, @uad);";

    /// <summary>
    /// This is an upsert: it updates the leaf row first and inserts only when no row matched. It
    /// returns 1 if the book is active, otherwise 0. guncelleme_t is set explicitly only on the
    /// update path.
    /// </summary>
    internal const string YaprakYazSql = @"
SET NOCOUNT ON;
IF EXISTS (SELECT 1 FROM dbo.APP_CEK_KARNE WHERE id = @karneId AND silindi = 0)
BEGIN
    UPDATE dbo.APP_CEK_KARNE_YAPRAK WITH (UPDLOCK, HOLDLOCK)
    SET durum = @durum,
        notu = @notu,
        guncelleyen_adi = @uad,
        guncelleme_t = SYSUTCDATETIME()
    WHERE karne_id = @karneId
      AND sira = @sira;

    IF @@ROWCOUNT = 0
        INSERT INTO dbo.APP_CEK_KARNE_YAPRAK (karne_id, sira, durum, notu, guncelleyen_adi)
        VALUES (@karneId, @sira, @durum, @notu, @uad);

    SELECT 1;
END
ELSE
    SELECT 0;";

    /// <summary>
    /// It returns 1 whenever the book is active, even if no leaf row existed to delete.
    /// </summary>
    internal const string YaprakSilSql = @"
SET NOCOUNT ON;
IF EXISTS (SELECT 1 FROM dbo.APP_CEK_KARNE WHERE id = @karneId AND silindi = 0)
BEGIN
    DELETE FROM dbo.APP_CEK_KARNE_YAPRAK
    WHERE karne_id = @karneId
      AND sira = @sira;

    SELECT 1;
END
ELSE
    SELECT 0;";

    /// <summary>
    /// The script returns the number of affected rows. That is 0 for an unknown id or a book that
    /// is already deleted, so deleting the same book twice yields false the second time.
    /// </summary>
    internal const string KarneSilSql = @"
SET NOCOUNT ON;
UPDATE dbo.APP_CEK_KARNE
SET silindi = 1
WHERE id = @id
  AND silindi = 0;
SELECT @@ROWCOUNT;";

    public CekKarneRepository(SqlConnectionFactory connectionFactory)
        => _connectionFactory = connectionFactory;

    /// <summary>
    /// Only these three error numbers count as the tables being unavailable. The catch filters
    /// below rethrow just those as CekKarneTablosuYokException.
    /// </summary>
    internal static bool TabloYok(int sqlHataNo)
        => sqlHataNo is 208 or 229 or 262;

    public async Task<CekKarneVerisi> VeriGetirAsync(CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(VeriSql, conn) { CommandTimeout = Zamanasimi };
            await using var r = await cmd.ExecuteReaderAsync(ct);

            var karneler = new List<CekKarneKaydi>();
            while (await r.ReadAsync(ct))
                karneler.Add(KarneOku(r));

            // Moves to the second result set (the leaf marks). Its return value is not checked.
            await r.NextResultAsync(ct);
            var isaretler = new List<CekKarneIsareti>();
            while (await r.ReadAsync(ct))
            {
                isaretler.Add(new CekKarneIsareti(
                    r.GetInt32OrZero("karne_id"),
                    r.GetInt32OrZero("sira"),
                    r.GetStringOrNull("durum"),
                    r.GetStringOrNull("notu")));
            }
            return new CekKarneVerisi(karneler, isaretler);
        }
        catch (SqlException ex) when (TabloYok(ex.Number))
        {
            // Tablolar henüz kurulmadıysa çağırana ayırt edilebilir bir hata verilir.
            throw new CekKarneTablosuYokException(ex);
        }
    }

    /// <summary>
    /// Karne eşleştirmesinin aday havuzu: Tip 2 kayıtların tamamı ile borçlu
    /// öneklerinden biriyle başlayan Tip 0/1 kayıtlar.
    /// </summary>
    public async Task<IReadOnlyList<CekKarneAdayCek>> AdayCekleriGetirAsync(
        IReadOnlyCollection<string> borcluOnekleri, CancellationToken ct = default)
    {
        // Materialized once, so the SQL placeholder count and the parameter loop both use the same
        // list.
        var onekler = borcluOnekleri.ToList();

        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(AdayCekSql(onekler.Count), conn)
        { CommandTimeout = AdayZamanasimi };
        for (int i = 0; i < onekler.Count; i++)
        {
            // Each prefix is turned into a LIKE pattern by CekKarneHesabi.OnekLikeKalibi before
            // being bound to the matching @o{i}.
            cmd.Parameters.Add($"@o{i}", System.Data.SqlDbType.NVarChar, 128)
               .Value = CekKarneHesabi.OnekLikeKalibi(onekler[i]);
        }
        await using var r = await cmd.ExecuteReaderAsync(ct);
        var liste = new List<CekKarneAdayCek>();
        // A missing Guid or check number becomes an empty string, while the other text columns
        // stay null.
        while (await r.ReadAsync(ct))
            liste.Add(new CekKarneAdayCek(
                r.GetStringOrNull("sck_Guid") ?? "",
                r.GetInt32OrZero("sck_tip"), r.GetInt32OrZero("sck_sonpoz"),
                r.GetStringOrNull("sck_no") ?? "", r.GetStringOrNull("sck_borclu"),
                r.GetStringOrNull("sck_banka_adres1"), r.GetStringOrNull("ban_ismi"),
                r.GetDecimalOrZero("sck_tutar"), r.GetDateTimeOrNull("sck_vade"),
                r.GetStringOrNull("nerede_unvan")));
        return liste;
    }

    /// <summary>
    /// Yeni karne ekler: etkin karneler UPDLOCK/HOLDLOCK ile okunur ve
    /// <c>CekKarneKurallari.Cakisan</c> ile sınanır. Çakışan varsa işlem geri
    /// alınır ve çakışan karne döner; yoksa karne eklenir ve yeni id döner.
    /// </summary>
    public async Task<CekKarneEkleSonucu> KarneEkleAsync(
        CekKarneYazim yazim, CekKarneKullanici kullanici, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            // The locked read, the overlap check and the insert share this transaction, so the
            // locks taken by the read last until commit or rollback.
            await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);

            var mevcut = new List<CekKarneKaydi>();
            // The reader is disposed before the insert command runs. A connection cannot execute
            // another command while a reader is still open on it unless MARS is enabled.
            await using (var sec = new SqlCommand(EkleKilitliOkumaSql, conn, tx)
            {
                CommandTimeout = Zamanasimi
            })
            await using (var r = await sec.ExecuteReaderAsync(ct))
                while (await r.ReadAsync(ct))
                    mevcut.Add(KarneOku(r));

            // Rolling back releases the range locks and returns the conflicting book instead of an
            // id.
            if (CekKarneKurallari.Cakisan(yazim, mevcut) is { } cakisan)
            {
                await tx.RollbackAsync(ct);
                return new CekKarneEkleSonucu(null, cakisan);
            }

            int yeniId;
            await using (var cmd = new SqlCommand(EkleSql, conn, tx)
            {
                CommandTimeout = Zamanasimi
            })
            {
                cmd.Parameters.Add("@firma", System.Data.SqlDbType.NVarChar, 30).Value = yazim.Firma;
                cmd.Parameters.Add("@banka", System.Data.SqlDbType.NVarChar, 40).Value = yazim.Banka;
                cmd.Parameters.Add("@onek", System.Data.SqlDbType.NVarChar, 10).Value = yazim.Onek;
                cmd.Parameters.Add("@ilkNo", System.Data.SqlDbType.BigInt).Value = yazim.IlkNo;
                cmd.Parameters.Add("@adet", System.Data.SqlDbType.Int).Value = yazim.Adet;
                cmd.Parameters.Add("@mikroIzle", System.Data.SqlDbType.Bit)
                    .Value = yazim.MikroIzle;
                cmd.Parameters.Add("@borcluOneki", System.Data.SqlDbType.NVarChar, 30)
                    .Value = Db(yazim.BorcluOneki);
                cmd.Parameters.Add("@aciklama", System.Data.SqlDbType.NVarChar, 200)
                    .Value = Db(yazim.Aciklama);
                // A null user id is sent as DBNull.
                cmd.Parameters.Add("@uid", System.Data.SqlDbType.Int)
                    .Value = (object?)kullanici.Id ?? DBNull.Value;
                // Kirp trims the name and cuts it to 100 characters, the same size as the
                // parameter. A blank name is stored as NULL.
                cmd.Parameters.Add("@uad", System.Data.SqlDbType.NVarChar, 100)
                    .Value = Db(Kirp(kullanici.Adi, 100));
                yeniId = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
            }
            // The commit makes the insert visible and releases the locks held since the locked
            // read.
            await tx.CommitAsync(ct);
            return new CekKarneEkleSonucu(yeniId, Cakisan: null);
        }
        catch (SqlException ex) when (TabloYok(ex.Number))
        {
            throw new CekKarneTablosuYokException(ex);
        }
    }

    /// <summary>
    /// Yaprak işareti yazar; durum ve not ikisi de null ise işaret silinir.
    /// Karne etkin değilse hiçbir şey yazılmaz ve false döner.
    /// </summary>
    public async Task<bool> YaprakIsaretiYazAsync(
        int karneId, int sira, string? durum, string? notu,
        CekKarneKullanici kullanici, CancellationToken ct = default)
    {
        // Clearing both fields means deleting the mark rather than storing an empty one.
        bool sil = durum is null && notu is null;
        try
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
            // The delete script references only @karneId and @sira, so the remaining parameters
            // are added only on the write path.
            await using var cmd = new SqlCommand(sil ? YaprakSilSql : YaprakYazSql, conn, tx)
            {
                CommandTimeout = Zamanasimi
            };
            cmd.Parameters.Add("@karneId", System.Data.SqlDbType.Int).Value = karneId;
            cmd.Parameters.Add("@sira", System.Data.SqlDbType.Int).Value = sira;
            if (!sil)
            {
                cmd.Parameters.Add("@durum", System.Data.SqlDbType.NVarChar, 10).Value = Db(durum);
                cmd.Parameters.Add("@notu", System.Data.SqlDbType.NVarChar, 300).Value = Db(notu);
                cmd.Parameters.Add("@uad", System.Data.SqlDbType.NVarChar, 100)
                    .Value = Db(Kirp(kullanici.Adi, 100));
            }
            // Both scripts end with SELECT 1 or SELECT 0, depending on whether the book is active.
            var yazildi = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) > 0;
            await tx.CommitAsync(ct);
            return yazildi;
        }
        catch (SqlException ex) when (TabloYok(ex.Number))
        {
            throw new CekKarneTablosuYokException(ex);
        }
    }

    /// <summary>
    /// Karneyi yumuşak siler (silindi=1); yapraklar kalır ama okumada görünmez.
    /// </summary>
    public async Task<bool> KarneSilAsync(int karneId, CancellationToken ct = default)
    {
        try
        {
            await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand(KarneSilSql, conn) { CommandTimeout = Zamanasimi };
            cmd.Parameters.Add("@id", System.Data.SqlDbType.Int).Value = karneId;
            // There is no explicit transaction because the soft delete is a single UPDATE followed
            // by a row count.
            return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) > 0;
        }
        catch (SqlException ex) when (TabloYok(ex.Number))
        {
            throw new CekKarneTablosuYokException(ex);
        }
    }

    /// <summary>
    /// Shared by VeriGetirAsync and KarneEkleAsync. Both queries select the same columns, so every
    /// column name read here must stay present in both.
    /// </summary>
    private static CekKarneKaydi KarneOku(SqlDataReader r) => new(
        r.GetInt32OrZero("id"), r.GetStringOrNull("firma") ?? "",
        r.GetStringOrNull("banka") ?? "", r.GetStringOrNull("onek") ?? "",
        Convert.ToInt64(r["ilk_no"]), r.GetInt32OrZero("adet"),
        Convert.ToBoolean(r["mikro_izle"]),
        r.GetStringOrNull("borclu_oneki"), r.GetStringOrNull("aciklama"));

    /// <summary>
    /// Maps null to DBNull so nullable columns receive SQL NULL.
    /// </summary>
    private static object Db(string? deger) => deger is null ? DBNull.Value : deger;

    /// <summary>
    /// For example, "  Ali  " becomes "Ali", a whitespace-only or null value becomes null, and a
    /// 120-character name keeps its first 100 characters.
    /// </summary>
    private static string? Kirp(string? deger, int uzunluk)
    {
        if (string.IsNullOrWhiteSpace(deger))
            return null;
        var d = deger.Trim();
        return d.Length <= uzunluk ? d : d[..uzunluk];
    }
}
