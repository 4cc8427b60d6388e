/*
 * Repository code for the cash ledger: helpers that bind typed SQL parameters and write audit rows
 * to APP_KASA_LOG, plus the movement operations (read one, add, correct, soft-delete, restore).
 * Each write method opens its own connection and transaction, runs its statements through the
 * shared helpers, writes a log row on the same transaction and commits. Any exception rolls the
 * transaction back and rethrows. Adding first reserves a defter_sira value under update/hold locks
 * through DefterSiraAyirAsync. Restoring goes through GeriAlUygulaAsync, which checks the silindi
 * flag before it updates anything.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Kasa;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Globalization;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Kasa defteri: hareket oku/yaz + özet.
/// Yazma: defter_sira yönetimi, APP_KASA_LOG yazımı, sil/geri al — her yazma tek SQL transaction'ında.
/// </summary>
public sealed partial class KasaRepository : IKasaRepository
{
    /// <summary>
    /// APP_KASA_LOG satırı yazar. Yazıcı kolonları çağıranın kimliği ve adıdır;
    /// <c>eski_*/yeni_*</c> = değişikliğin izi.
    /// </summary>
    private static async Task LogYazAsync(SqlConnection conn, SqlTransaction tx,
        string tablo, long kayitId, string islem, LogAlanlari a, KasaKullanici kullanici,
        CancellationToken ct)
    {
        // The insert runs on the caller's connection and transaction, so the audit row commits or
        // rolls back together with the change it records; it is never written on its own.
        await using var cmd = new SqlCommand("""
            INSERT INTO dbo.APP_KASA_LOG
                (tablo, kayit_id, islem,
                 eski_tarih, yeni_tarih, eski_metin1, yeni_metin1, eski_metin2, yeni_metin2,
                 eski_tutar1, yeni_tutar1, eski_tutar2, yeni_tutar2,
                 eski_ilgili_id, yeni_ilgili_id, kullanici_id, kullanici_adi)
            VALUES
                (@tablo, @kayit, @islem,
                 @et, @yt, @em1, @ym1, @em2, @ym2,
                 @etu1, @ytu1, @etu2, @ytu2,
                 @eid, @yid, @kid, @kad);
            """, conn, tx) { CommandTimeout = 15 };
        // AddWithValue infers the SQL type from the CLR value: the strings bind as nvarchar and
        // the long id as bigint.
        cmd.Parameters.AddWithValue("@tablo", tablo);
        cmd.Parameters.AddWithValue("@kayit", kayitId);
        cmd.Parameters.AddWithValue("@islem", islem);
        // Dates go through TarihParam, so a null old or new value is stored as SQL NULL and not as
        // a default date.
        TarihParam(cmd, "@et", a.EskiTarih);
        TarihParam(cmd, "@yt", a.YeniTarih);
        // The sizes passed here match the column widths noted beside them; Param only sizes a
        // parameter when the length is above zero.
        Param(cmd, "@em1", SqlDbType.NVarChar, a.EskiMetin1, 60);   // nvarchar(60)
        Param(cmd, "@ym1", SqlDbType.NVarChar, a.YeniMetin1, 60);
        Param(cmd, "@em2", SqlDbType.NVarChar, a.EskiMetin2, 400);  // nvarchar(400)
        Param(cmd, "@ym2", SqlDbType.NVarChar, a.YeniMetin2, 400);
        // Every amount binds as DECIMAL(18,2) through TutarParam, and a null amount is stored as
        // NULL.
        TutarParam(cmd, "@etu1", a.EskiTutar1);
        TutarParam(cmd, "@ytu1", a.YeniTutar1);
        TutarParam(cmd, "@etu2", a.EskiTutar2);
        TutarParam(cmd, "@ytu2", a.YeniTutar2);
        // Related ids bind as Int; a null id (for example no personnel on the row) becomes DBNull.
        Param(cmd, "@eid", SqlDbType.Int, a.EskiIlgiliId);
        Param(cmd, "@yid", SqlDbType.Int, a.YeniIlgiliId);
        // Writer id and name come from the caller's identity, with the name cut to 64 characters.
        KullaniciParam(cmd, kullanici);
        // The affected row count is not checked; a failing insert surfaces as a SqlException that
        // the calling method's catch turns into a rollback.
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // Tarih metni biçimi: yyyy-MM-dd, kültürden bağımsız.
    private static string TarihMetni(DateTime t) => t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// The DateOnly overload gives the same text shape as the DateTime one, so both kinds of date
    /// produce the same string.
    /// </summary>
    private static string TarihMetni(DateOnly t) => t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    // Zaman damgası metni: ISO 8601, saniyeye kadar.
    private static string IsoTarih(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
    /// <summary>
    /// ParseExact accepts only the yyyy-MM-dd shape; any other text throws FormatException, so DTO
    /// Tarih strings must be in the shape TarihMetni produces.
    /// </summary>
    private static DateOnly TarihCoz(string tarih) => DateOnly.ParseExact(tarih, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>DATE parametresi: DateOnly DateTime'a çevrilerek verilir; null → DBNull.</summary>
    private static SqlParameter TarihParam(SqlCommand cmd, string ad, DateOnly? deger)
    {
        // The parameter is typed Date explicitly, so SqlClient does not infer datetime from the
        // converted value.
        var p = cmd.Parameters.Add(ad, SqlDbType.Date);
        // ToDateTime with TimeOnly.MinValue gives midnight of that day; the Date type carries only
        // the day part.
        p.Value = deger.HasValue ? deger.Value.ToDateTime(TimeOnly.MinValue) : DBNull.Value;
        return p;
    }

    /// <summary>
    /// Tipli parametre; <c>uzunluk</c> &gt; 0 ise boyutlu eklenir. null → DBNull.
    /// </summary>
    private static void Param(SqlCommand cmd, string ad, SqlDbType tip, object? deger, int uzunluk = 0)
    {
        // With the default uzunluk of 0 the parameter is added unsized, which is how the Int and
        // Bit callers use it.
        var p = uzunluk > 0 ? cmd.Parameters.Add(ad, tip, uzunluk) : cmd.Parameters.Add(ad, tip);
        // The cast to object lets the null-coalescing operator mix the value with DBNull.Value.
        p.Value = deger ?? (object)DBNull.Value;
    }

    /// <summary>Para parametresi: DECIMAL(18,2).</summary>
    private static void TutarParam(SqlCommand cmd, string ad, decimal? deger)
    {
        // Precision and scale are set explicitly, so the decimal type does not follow each value's
        // own digits.
        var p = cmd.Parameters.Add(ad, SqlDbType.Decimal);
        p.Precision = 18;
        p.Scale = 2;
        p.Value = deger.HasValue ? deger.Value : (object)DBNull.Value;
    }

    /// <summary>Yazıcı kolonları: kullanıcı id'si ve 64 karaktere kırpılmış adı.</summary>
    private static void KullaniciParam(SqlCommand cmd, KasaKullanici kullanici)
    {
        // The id is bound as Int; a null id becomes DBNull through Param.
        Param(cmd, "@kid", SqlDbType.Int, kullanici.Id);
        // Kirp trims the name to 64 before binding, so the value fits the nvarchar(64) parameter
        // size.
        Param(cmd, "@kad", SqlDbType.NVarChar, KasaKurallari.Kirp(kullanici.Adi, 64), 64);  // nvarchar(64)
    }

    /// <summary>
    /// Benzersiz anahtar ihlali mi (PK 2627 / UNIQUE 2601).
    /// </summary>
    private static bool BenzersizlikIhlali(SqlException ex) =>
        ex.Number is 2627 or 2601;

    /// <summary>
    /// Sayfa atlaması — <c>(sayfa-1)*limit</c>, tek üretici <see cref="KasaKurallari.Atla"/>.
    /// </summary>
    private static long Atla(int sayfa, int limit) => KasaKurallari.Atla(sayfa, limit);

    /// <summary>
    /// OFFSET/FETCH parametreleri: @offset/@limit/@sonSayfa; limit en az 1.
    /// </summary>
    private static void SayfaBagla(SqlCommand cmd, int sayfa, int limit, bool sonSayfa)
    {
        // A limit below 1 is raised to 1, and the offset is computed with that raised value. For
        // example, page 3 with limit 0 binds a limit of 1 and the offset for page 3 at size 1, not
        // an offset of zero.
        var l = Math.Max(1, limit);
        cmd.Parameters.Add("@offset", SqlDbType.BigInt).Value = Atla(sayfa, l);
        cmd.Parameters.Add("@limit", SqlDbType.Int).Value = l;
        // The last-page flag binds as a Bit.
        Param(cmd, "@sonSayfa", SqlDbType.Bit, sonSayfa);
    }

    /// <summary>
    /// Geri-al ortak çekirdeği: önce durum okunur; kayıt yoksa Bulunamadi, aktifse ZatenAktif,
    /// yalnız silinmiş kayıt geri alınır.
    /// </summary>
    private static async Task<KasaGeriAlSonuc> GeriAlUygulaAsync(SqlConnection conn, SqlTransaction tx,
        string durumSql, string geriAlSql, object id, CancellationToken ct)
    {
        // null stays as the result when no row exists or the scalar is not a bool, and both cases
        // end as Bulunamadi.
        bool? silindi = null;
        await using (var cmd = new SqlCommand(durumSql, conn, tx) { CommandTimeout = 15 })
        {
            cmd.Parameters.AddWithValue("@id", id);
            // ExecuteScalarAsync returns null when no row matches and DBNull for a NULL column;
            // neither matches the bool pattern.
            var o = await cmd.ExecuteScalarAsync(ct);
            if (o is bool b) silindi = b;
        }
        // A missing row ends here before any update runs.
        if (silindi is null) return KasaGeriAlSonuc.Bulunamadi;
        // An active row is reported as ZatenAktif and the restore statement is not executed.
        if (silindi == false) return KasaGeriAlSonuc.ZatenAktif;

        // This point is reached only for a row read as deleted. The update's row count is not
        // checked, so GeriAlindi is returned once it runs.
        await using (var cmd = new SqlCommand(geriAlSql, conn, tx) { CommandTimeout = 15 })
        {
            // The same boxed id is bound again; AddWithValue picks its type from the boxed value,
            // which is a long for the movement caller.
            cmd.Parameters.AddWithValue("@id", id);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        return KasaGeriAlSonuc.GeriAlindi;
    }

    /// <summary>Tek hareket okuma (silinmemiş).</summary>
    public async Task<KasaHareketDto?> GetHareketAsync(long id, CancellationToken ct = default)
    {
        // The read uses no transaction, so HareketOkuAsync gets a null tx. A missing id yields
        // null.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        return await HareketOkuAsync(conn, null, id, ct);
    }

    /// <summary>Hareket ekleme: defter_sira ayrılır (sona veya araya), satır eklenir ve
    /// APP_KASA_LOG'a EKLE izi yazılır — tek SQL transaction'ında.</summary>
    public async Task<KasaHareketDto> HareketEkleAsync(KasaHareketYazim yazim, KasaKullanici kullanici, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // BeginTransactionAsync returns a DbTransaction; the cast is needed because SqlCommand
        // takes a SqlTransaction.
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // The order value is reserved inside the transaction, so the locks taken while reading
            // it last until commit or rollback. An unknown previous row or a full gap throws
            // ArgumentException here.
            var defterSira = await DefterSiraAyirAsync(conn, tx, yazim.OncekiHareketId, ct);

            await using var cmd = new SqlCommand("""
                INSERT INTO dbo.APP_KASA_HAREKET
                    (defter_sira, tarih, kategori_id, kategori_kaynak, aciklama, giren, cikan,
                     personel_id, nakit_disi, kaynak, olusturan_id, olusturan_adi)
                OUTPUT INSERTED.id
                VALUES
                    (@ds, @tarih, @kat, @katKaynak, @aciklama, @giren, @cikan,
                     @prs, @nds, @kaynak, @kid, @kad);
                """, conn, tx) { CommandTimeout = 15 };
            cmd.Parameters.AddWithValue("@ds", defterSira);
            TarihParam(cmd, "@tarih", yazim.Tarih);
            Param(cmd, "@kat", SqlDbType.Int, yazim.KategoriId);
            // Category source and row source are fixed server-side constants; the caller's input
            // cannot set them.
            cmd.Parameters.AddWithValue("@katKaynak", "APP");
            Param(cmd, "@aciklama", SqlDbType.NVarChar, yazim.Aciklama, 400);  // nvarchar(400)
            TutarParam(cmd, "@giren", yazim.Giren);
            TutarParam(cmd, "@cikan", yazim.Cikan);
            Param(cmd, "@prs", SqlDbType.Int, yazim.PersonelId);
            cmd.Parameters.AddWithValue("@nds", yazim.NakitDisi);
            cmd.Parameters.AddWithValue("@kaynak", "APP");  // sunucu-tarafı sabit "APP"
            KullaniciParam(cmd, kullanici);
            // OUTPUT INSERTED.id returns the new identity as the single scalar.
            var id = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));

            // The row is read back in the same transaction to get stored and joined values such as
            // KategoriAd for the log and the return value. If it cannot be read, the throw rolls
            // everything back.
            var kayit = await HareketOkuAsync(conn, tx, id, ct)
                ?? throw new InvalidOperationException("Eklenen kasa hareketi geri okunamadı.");
            // The log takes its date from the request and every other new value from the stored
            // row.
            await LogYazAsync(conn, tx, "HAREKET", id, "EKLE", new LogAlanlari
            {
                YeniTarih = yazim.Tarih, YeniMetin1 = kayit.KategoriAd, YeniMetin2 = kayit.Aciklama,
                YeniTutar1 = kayit.Giren, YeniTutar2 = kayit.Cikan, YeniIlgiliId = kayit.PersonelId,
            }, kullanici, ct);
            await tx.CommitAsync(ct);
            return kayit;
        }
        catch
        {
            // Every exception, including ArgumentException from the order reservation, rolls back
            // the insert and the log together before being rethrown.
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Hareket düzeltme: defter_sira korunur; tarih değişirse şüpheli işareti temizlenir.
    /// LOG: yalnız değişen alanlar DUZELT satırına yazılır; değişiklik yoksa LOG yazılmaz.
    /// </summary>
    public async Task<KasaHareketDto?> HareketDuzeltAsync(
        long id, KasaHareketYazim yazim, KasaKullanici kullanici, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // The old row is read first so its values can be compared with the stored result after
            // the update.
            var eski = await HareketOkuAsync(conn, tx, id, ct);
            if (eski is null)
            {
                // An unknown id rolls back and returns null, which the caller sees as not found.
                await tx.RollbackAsync(ct);
                return null;
            }

            // The stored date text is parsed back to DateOnly so it can be compared with the
            // requested date.
            var eskiTarih = TarihCoz(eski.Tarih);
            var tarihDegisti = eskiTarih != yazim.Tarih;

            // defter_sira is not in SET, so the row keeps its ledger position. supheli_tarih is
            // cleared only when the date changed, and the silindi = 0 condition leaves deleted
            // rows untouched.
            await using (var cmd = new SqlCommand("""
                UPDATE dbo.APP_KASA_HAREKET
                SET tarih           = @tarih,
                    kategori_id     = @kat,
                    kategori_kaynak = @katKaynak,
                    aciklama        = @aciklama,
                    giren           = @giren,
                    cikan           = @cikan,
                    personel_id     = @prs,
                    nakit_disi      = @nds,
                    supheli_tarih   = CASE WHEN @tarihDegisti = 1 THEN 0 ELSE supheli_tarih END,
                    duzelten_id     = @kid,
                    duzelten_adi    = @kad,
                    duzeltme_t      = SYSUTCDATETIME()
                WHERE id = @id AND silindi = 0;
                """, conn, tx) { CommandTimeout = 15 })
            {
                TarihParam(cmd, "@tarih", yazim.Tarih);
                Param(cmd, "@kat", SqlDbType.Int, yazim.KategoriId);
                cmd.Parameters.AddWithValue("@katKaynak", "APP");
                Param(cmd, "@aciklama", SqlDbType.NVarChar, yazim.Aciklama, 400);
                TutarParam(cmd, "@giren", yazim.Giren);
                TutarParam(cmd, "@cikan", yazim.Cikan);
                Param(cmd, "@prs", SqlDbType.Int, yazim.PersonelId);
                cmd.Parameters.AddWithValue("@nds", yazim.NakitDisi);
                // The bool binds as a bit, which the CASE compares with 1.
                cmd.Parameters.AddWithValue("@tarihDegisti", tarihDegisti);
                KullaniciParam(cmd, kullanici);
                cmd.Parameters.AddWithValue("@id", id);
                await cmd.ExecuteNonQueryAsync(ct);
            }

            // The row is re-read so that comparisons and the return value use stored values,
            // including the category name.
            var yeni = await HareketOkuAsync(conn, tx, id, ct)
                ?? throw new InvalidOperationException("Düzeltilen kasa hareketi geri okunamadı.");

            // LogAlanlari starts empty and only changed pairs are filled. For example, if only
            // Giren goes from 100 to 150, only EskiTutar1=100 and YeniTutar1=150 are set.
            var log = new LogAlanlari();
            if (tarihDegisti) { log.EskiTarih = eskiTarih; log.YeniTarih = yazim.Tarih; }
            // Category is compared by id but logged by its name.
            if (eski.KategoriId != yeni.KategoriId)
            {
                log.EskiMetin1 = eski.KategoriAd;
                log.YeniMetin1 = yeni.KategoriAd;
            }
            if (eski.Aciklama != yeni.Aciklama)
            {
                log.EskiMetin2 = eski.Aciklama;
                log.YeniMetin2 = yeni.Aciklama;
            }
            if (eski.Giren != yeni.Giren) { log.EskiTutar1 = eski.Giren; log.YeniTutar1 = yeni.Giren; }
            if (eski.Cikan != yeni.Cikan) { log.EskiTutar2 = eski.Cikan; log.YeniTutar2 = yeni.Cikan; }
            if (eski.PersonelId != yeni.PersonelId)
            {
                log.EskiIlgiliId = eski.PersonelId;
                log.YeniIlgiliId = yeni.PersonelId;
            }
            // When nothing changed, the update is still committed but no DUZELT row is written.
            if (!log.Bos) await LogYazAsync(conn, tx, "HAREKET", id, "DUZELT", log, kullanici, ct);

            await tx.CommitAsync(ct);
            return yeni;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>Soft-sil; LOG: SIL satırı.</summary>
    public async Task<bool> HareketSilAsync(long id, KasaKullanici kullanici, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // The current values are captured before the flag is set, because the log records them
            // as the old side.
            var eski = await HareketOkuAsync(conn, tx, id, ct);
            if (eski is null)
            {
                await tx.RollbackAsync(ct);
                return false;
            }

            // The silindi = 0 condition makes a row that is already deleted affect zero rows.
            await using (var cmd = new SqlCommand("""
                UPDATE dbo.APP_KASA_HAREKET
                SET silindi = 1, silen_id = @kid, silen_adi = @kad, silme_t = SYSUTCDATETIME()
                WHERE id = @id AND silindi = 0;
                """, conn, tx) { CommandTimeout = 15 })
            {
                KullaniciParam(cmd, kullanici);
                cmd.Parameters.AddWithValue("@id", id);
                // Zero affected rows means the row was not active at update time; this rolls back
                // and returns false without logging.
                if (await cmd.ExecuteNonQueryAsync(ct) == 0)
                {
                    await tx.RollbackAsync(ct);
                    return false;
                }
            }

            // A SIL row fills only the old values; the new side stays null.
            await LogYazAsync(conn, tx, "HAREKET", id, "SIL", new LogAlanlari
            {
                EskiTarih = TarihCoz(eski.Tarih), EskiMetin1 = eski.KategoriAd, EskiMetin2 = eski.Aciklama,
                EskiTutar1 = eski.Giren, EskiTutar2 = eski.Cikan, EskiIlgiliId = eski.PersonelId,
            }, kullanici, ct);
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
    /// Hareket geri alma: kayıt yoksa Bulunamadi, aktifse ZatenAktif döner; yalnız silinmiş kayıt
    /// geri alınır ve LOG'a GERIAL satırı yazılır.
    /// </summary>
    public async Task<KasaGeriAlSonuc> HareketGeriAlAsync(long id, KasaKullanici kullanici, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);  // UPDATE + okuma + LOG atomik
        try
        {
            // The restore statement repeats the silindi = 1 condition and clears all deleter
            // columns.
            var sonuc = await GeriAlUygulaAsync(conn, tx,
                "SELECT silindi FROM dbo.APP_KASA_HAREKET WHERE id = @id;",
                "UPDATE dbo.APP_KASA_HAREKET\n                  SET silindi = 0, silen_id = NULL, silen_adi = NULL, silme_t = NULL\n                  WHERE id = @id AND silindi = 1;",
                id, ct);
            // Bulunamadı veya zaten aktif: LOG yazılmaz.
            if (sonuc != KasaGeriAlSonuc.GeriAlindi)
            {
                // Nothing was written for these results; the rollback just closes the transaction.
                await tx.RollbackAsync(ct);
                return sonuc;
            }

            // The restored row is read for the log. h may be null, hence the null-conditional
            // access, and the GERIAL row is written either way.
            var h = await HareketOkuAsync(conn, tx, id, ct);
            await LogYazAsync(conn, tx, "HAREKET", id, "GERIAL", new LogAlanlari
            {
                YeniTarih = h is null ? null : TarihCoz(h.Tarih), YeniMetin1 = h?.KategoriAd,
                YeniMetin2 = h?.Aciklama, YeniTutar1 = h?.Giren, YeniTutar2 = h?.Cikan,
                YeniIlgiliId = h?.PersonelId,
            }, kullanici, ct);
            await tx.CommitAsync(ct);
            return sonuc;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// defter_sira ayırma: önceki satır yoksa sona (max+1000), varsa önceki ile sonraki satır
    /// arasına. Araya yer yoksa ya da önceki satır bulunamazsa reddedilir.
    /// </summary>
    private static async Task<long> DefterSiraAyirAsync(SqlConnection conn, SqlTransaction tx,
        long? oncekiHareketId, CancellationToken ct)
    {
        // Without a previous row the new entry goes to the end of the ledger.
        if (oncekiHareketId is null)
        {
            // UPDLOCK with HOLDLOCK keeps the lock on the rows read until the transaction ends, so
            // a concurrent adder running the same query waits until then.
            await using var son = new SqlCommand(
                "SELECT ISNULL(MAX(defter_sira), 0) FROM dbo.APP_KASA_HAREKET WITH (UPDLOCK, HOLDLOCK);",
                conn, tx) { CommandTimeout = 15 };
            // An empty table gives ISNULL's 0, so the first value is 1000. With a maximum of 5000
            // the result is 6000.
            return Convert.ToInt64(await son.ExecuteScalarAsync(ct)) + 1000;
        }

        // The anchor row is looked up by id alone, without a silindi condition, so a soft-deleted
        // row can still serve as the anchor.
        await using var once = new SqlCommand(
            "SELECT defter_sira FROM dbo.APP_KASA_HAREKET WHERE id = @id;",
            conn, tx) { CommandTimeout = 15 };
        once.Parameters.AddWithValue("@id", oncekiHareketId.Value);
        var o = await once.ExecuteScalarAsync(ct);
        // A missing row gives null; both null and DBNull reject the insert with ArgumentException.
        if (o is null or DBNull)
            throw new ArgumentException("Araya eklenecek satır bulunamadı.");
        var onceki = Convert.ToInt64(o);

        // The smallest following value is read under the same lock hints, which hold the gap until
        // the transaction ends.
        await using var sonraki = new SqlCommand("""
            SELECT MIN(defter_sira) FROM dbo.APP_KASA_HAREKET WITH (UPDLOCK, HOLDLOCK)
            WHERE defter_sira > @onceki;
            """, conn, tx) { CommandTimeout = 15 };
        sonraki.Parameters.AddWithValue("@onceki", onceki);
        var s = await sonraki.ExecuteScalarAsync(ct);
        // MIN over no rows returns NULL, so null here means the anchor is the last row.
        var aralik = s is null or DBNull ? (long?)null : Convert.ToInt64(s);

        // KasaKurallari.SonrakiDefterSira returns null when no value can be placed between the
        // two, and that rejects the insert.
        return KasaKurallari.SonrakiDefterSira(onceki, aralik)
            ?? throw new ArgumentException("Bu iki satır arasına yer kalmadı; lütfen sona ekleyin.");
    }

    /// <summary>
    /// Reads one movement with SqlHareketTek and maps it through HareketOku. tx is null for plain
    /// reads and is the open transaction for reads inside write methods.
    /// </summary>
    private static async Task<KasaHareketDto?> HareketOkuAsync(SqlConnection conn,
        SqlTransaction? tx, long id, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(SqlHareketTek, conn, tx)
        {
            CommandTimeout = 15
        };
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // Only the first row is mapped; an empty result returns null.
        return await r.ReadAsync(ct) ? HareketOku(r) : null;
    }

    /// <summary>
    /// Filtre parametreleri: NULL = filtre yok; arama LIKE kalıbına çevrilir.
    /// </summary>
    private static void FiltreBagla(SqlCommand cmd, KasaHareketFiltre f)
    {
        // Every filter parameter is bound even when unset, so an unset one arrives as NULL.
        TarihParam(cmd, "@baslangic", f.Baslangic);
        TarihParam(cmd, "@bitis", f.Bitis);
        Param(cmd, "@kategoriId", SqlDbType.Int, f.KategoriId);
        Param(cmd, "@belirsiz", SqlDbType.Bit, f.Belirsiz);
        Param(cmd, "@personelId", SqlDbType.Int, f.PersonelId);
        Param(cmd, "@supheli", SqlDbType.Bit, f.Supheli);
        // The search text is turned into a LIKE pattern by KasaKurallari.LikeKalibi and bound as
        // nvarchar(400).
        Param(cmd, "@arama", SqlDbType.NVarChar, KasaKurallari.LikeKalibi(f.Arama), 400);  // nvarchar(400)
    }
}
