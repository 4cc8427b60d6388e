/*
 * Records personnel ledger movements, lists cash counts with summary figures, and adds cash
 * counts. Each write opens its own connection and transaction, changes the table, writes an audit
 * row through LogYazAsync in the same transaction (an edit that changes nothing writes none),
 * rereads the row with the shared single-row reader, and then commits. Any exception rolls the
 * whole step back and is rethrown. The readers map columns by ordinal, so the column order in the
 * shared SQL constants must match PersonelOku, PersonelHareketOku and SayimOku.
 */
using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Kasa;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public sealed partial class KasaRepository : IKasaRepository
{
    // ---------- APP yazımları ----------

    public async Task<KasaPersonelHareketDto> PersonelHareketEkleAsync(
        KasaPersonelHareketYazim yazim, KasaKullanici kullanici, CancellationToken ct = default)
    {
        // Every command below is bound to this transaction, so the sequence lock, the insert, the
        // log row and the reread commit or roll back together.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // Kişi içi sıra: Max+1000.
            long sira;
            // UPDLOCK with HOLDLOCK keeps a range lock on this person's rows until commit, so two
            // concurrent inserts for the same personel_id cannot read the same MAX and get the
            // same defter_sira. For example, an existing max of 3000 gives 4000, and a person with
            // no rows gets ISNULL 0 + 1000 = 1000.
            using (var scmd = new SqlCommand(@"
                SELECT ISNULL(MAX(defter_sira), 0) + @adim
                FROM dbo.APP_KASA_PERSONEL_HAREKET WITH (UPDLOCK, HOLDLOCK)
                WHERE personel_id = @pid;", conn, tx) { CommandTimeout = 15 })
            {
                scmd.Parameters.AddWithValue("@adim", 1000L);
                scmd.Parameters.AddWithValue("@pid", yazim.PersonelId);
                // MAX over zero rows still returns one row, and ISNULL turns its NULL into 0, so
                // the scalar here is never DBNull.
                sira = Convert.ToInt64(await scmd.ExecuteScalarAsync(ct));
            }

            // OUTPUT INSERTED.id returns the new identity as the single scalar that is read after
            // execution.
            const string sql = @"
                INSERT INTO dbo.APP_KASA_PERSONEL_HAREKET
                    (personel_id, defter_sira, tarih, tur, aciklama, borc, alacak,
                     kaynak, olusturan_id, olusturan_adi)
                OUTPUT INSERTED.id
                VALUES (@pid, @ds, @tarih, @tur, @aciklama, @borc, @alacak,
                        @kaynak, @kid, @kad);";
            using var cmd = new SqlCommand(sql, conn, tx) { CommandTimeout = 15 };
            cmd.Parameters.AddWithValue("@pid", yazim.PersonelId);
            cmd.Parameters.AddWithValue("@ds", sira);
            // Date, amount and user values go through the shared parameter helpers. Aciklama is
            // bound as NVarChar with size 400.
            TarihParam(cmd, "@tarih", yazim.Tarih);
            cmd.Parameters.AddWithValue("@tur", yazim.Tur);
            Param(cmd, "@aciklama", SqlDbType.NVarChar, yazim.Aciklama, 400);
            TutarParam(cmd, "@borc", yazim.Borc);
            TutarParam(cmd, "@alacak", yazim.Alacak);
            // Kaynak is fixed to "APP" for rows written here, and PersonelHareketOku returns it as
            // Kaynak.
            cmd.Parameters.AddWithValue("@kaynak", "APP");
            KullaniciParam(cmd, kullanici);

            long id = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
            // The log is written inside the transaction, so a failed log write rolls the inserted
            // movement back as well.
            await LogYazAsync(conn, tx, "PERSONEL_HAREKET", id,
                "EKLE", new LogAlanlari
                {
                    YeniTarih = yazim.Tarih,
                    YeniMetin1 = yazim.Tur,
                    YeniMetin2 = yazim.Aciklama,
                    YeniTutar1 = yazim.Borc,
                    YeniTutar2 = yazim.Alacak,
                    YeniIlgiliId = yazim.PersonelId
                }, kullanici, ct);

            // The reread uses the same transaction so the uncommitted row is visible, and it
            // returns columns the insert does not set, such as OlusturmaT. A null result throws,
            // which rolls back.
            var dto = await PersonelHareketOkuAsync(conn, tx, id, ct)
                ?? throw new InvalidOperationException("Eklenen kişi hareketi geri okunamadı.");
            await tx.CommitAsync(ct);
            return dto;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    public async Task<KasaPersonelHareketDto?> PersonelHareketDuzeltAsync(
        long id, KasaPersonelHareketYazim yazim, KasaKullanici kullanici, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // The old row is read first because the log diff and the date-change flag need it. If
            // the single-row query returns nothing, the method rolls back and returns null, and
            // nothing is updated.
            var eski = await PersonelHareketOkuAsync(conn, tx, id, ct);
            if (eski == null)
            {
                await tx.RollbackAsync(ct);
                return null;
            }

            // supheli_tarih is reset to 0 only when @tarihDegisti is 1 and otherwise keeps its
            // value. Every edit stamps duzelten_id, duzelten_adi and the UTC time, even one that
            // changes no value.
            const string sql = @"
                UPDATE dbo.APP_KASA_PERSONEL_HAREKET
                SET tarih         = @tarih,
                    tur           = @tur,
                    aciklama      = @aciklama,
                    borc          = @borc,
                    alacak        = @alacak,
                    supheli_tarih = CASE WHEN @tarihDegisti = 1 THEN 0 ELSE supheli_tarih END,
                    duzelten_id   = @kid,
                    duzelten_adi  = @kad,
                    duzeltme_t    = SYSUTCDATETIME()
                WHERE id = @id AND silindi = 0;";
            using (var cmd = new SqlCommand(sql, conn, tx) { CommandTimeout = 15 })
            {
                TarihParam(cmd, "@tarih", yazim.Tarih);
                cmd.Parameters.AddWithValue("@tur", yazim.Tur);
                Param(cmd, "@aciklama", SqlDbType.NVarChar, yazim.Aciklama, 400);
                TutarParam(cmd, "@borc", yazim.Borc);
                TutarParam(cmd, "@alacak", yazim.Alacak);
                // The stored date comes back as text, so TarihCoz parses it before the comparison
                // with the requested date. If the day is the same, this binds false and
                // supheli_tarih stays as it was.
                cmd.Parameters.AddWithValue("@tarihDegisti",
                    TarihCoz(eski.Tarih) != yazim.Tarih);
                KullaniciParam(cmd, kullanici);
                cmd.Parameters.AddWithValue("@id", id);
                await cmd.ExecuteNonQueryAsync(ct);
            }

            // The row is read again so the log compares old values with what the database now
            // holds, and so the caller gets the stored form.
            var yeni = await PersonelHareketOkuAsync(conn, tx, id, ct)
                ?? throw new InvalidOperationException("Düzeltilen kişi hareketi geri okunamadı.");
            // Only changed fields are filled. For example, if only borc goes from 100 to 150, only
            // EskiTutar1 and YeniTutar1 are set. If nothing differs, Bos stays true and no DUZELT
            // row is logged, but the update and its stamp still commit.
            var alanlar = new LogAlanlari();
            var eskiTarih = TarihCoz(eski.Tarih);
            if (eskiTarih != yazim.Tarih) { alanlar.EskiTarih = eskiTarih; alanlar.YeniTarih = yazim.Tarih; }
            if (eski.Tur != yeni.Tur) { alanlar.EskiMetin1 = eski.Tur; alanlar.YeniMetin1 = yeni.Tur; }
            if (eski.Aciklama != yeni.Aciklama) { alanlar.EskiMetin2 = eski.Aciklama; alanlar.YeniMetin2 = yeni.Aciklama; }
            if (eski.Borc != yeni.Borc) { alanlar.EskiTutar1 = eski.Borc; alanlar.YeniTutar1 = yeni.Borc; }
            if (eski.Alacak != yeni.Alacak) { alanlar.EskiTutar2 = eski.Alacak; alanlar.YeniTutar2 = yeni.Alacak; }
            if (!alanlar.Bos)
                await LogYazAsync(conn, tx, "PERSONEL_HAREKET", id,
                    "DUZELT", alanlar, kullanici, ct);
            await tx.CommitAsync(ct);
            return yeni;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// This is a soft delete: the row is flagged with silindi and the deleter's details and is kept
    /// in the table.
    /// </summary>
    public async Task<bool> PersonelHareketSilAsync(
        long id, KasaKullanici kullanici, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // The current values are read before the flag is set so the SIL log can keep the
            // deleted content.
            var eski = await PersonelHareketOkuAsync(conn, tx, id, ct);
            if (eski == null)
            {
                await tx.RollbackAsync(ct);
                return false;
            }
            const string sql = @"
                UPDATE dbo.APP_KASA_PERSONEL_HAREKET
                SET silindi = 1, silen_id = @kid, silen_adi = @kad, silme_t = SYSUTCDATETIME()
                WHERE id = @id AND silindi = 0;";
            using (var cmd = new SqlCommand(sql, conn, tx) { CommandTimeout = 15 })
            {
                KullaniciParam(cmd, kullanici);
                cmd.Parameters.AddWithValue("@id", id);
                // No affected rows means no row with this id has silindi = 0 at update time. The
                // method then rolls back and returns false, as for a missing row.
                if (await cmd.ExecuteNonQueryAsync(ct) == 0)
                {
                    await tx.RollbackAsync(ct);
                    return false;
                }
            }
            // The log stores only old values, which are the content of the movement being deleted.
            await LogYazAsync(conn, tx, "PERSONEL_HAREKET", id,
                "SIL", new LogAlanlari
                {
                    EskiTarih = TarihCoz(eski.Tarih),
                    EskiMetin1 = eski.Tur,
                    EskiMetin2 = eski.Aciklama,
                    EskiTutar1 = eski.Borc,
                    EskiTutar2 = eski.Alacak,
                    EskiIlgiliId = eski.PersonelId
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

    public async Task<KasaGeriAlSonuc> PersonelHareketGeriAlAsync(
        long id, KasaKullanici kullanici, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // GeriAlUygulaAsync gets the state query and the restore update for this table. Its
            // status decides the outcome, and any result other than GeriAlindi is rolled back and
            // returned unchanged.
            var sonuc = await GeriAlUygulaAsync(conn, tx,
                "SELECT silindi FROM dbo.APP_KASA_PERSONEL_HAREKET WHERE id = @id;",
                @"UPDATE dbo.APP_KASA_PERSONEL_HAREKET
                  SET silindi = 0, silen_id = NULL, silen_adi = NULL, silme_t = NULL
                  WHERE id = @id AND silindi = 1;", id, ct);
            if (sonuc != KasaGeriAlSonuc.GeriAlindi)
            {
                await tx.RollbackAsync(ct);
                return sonuc;
            }
            // The restored row may still come back null, so each log field uses a null-conditional
            // and is null in that case.
            var geri = await PersonelHareketOkuAsync(conn, tx, id, ct);
            await LogYazAsync(conn, tx, "PERSONEL_HAREKET", id,
                "GERIAL", new LogAlanlari
                {
                    YeniTarih = geri != null ? TarihCoz(geri.Tarih) : null,
                    YeniMetin1 = geri?.Tur,
                    YeniMetin2 = geri?.Aciklama,
                    YeniTutar1 = geri?.Borc,
                    YeniTutar2 = geri?.Alacak,
                    YeniIlgiliId = geri?.PersonelId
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

    public async Task<KasaSayimSayfaDto> GetSayimlarAsync(
        DateOnly? baslangic, DateOnly? bitis, int sayfa, int limit, bool sonSayfa,
        CancellationToken ct = default)
    {
        // This read opens no transaction. SqlSayimListe returns two result sets: a summary row
        // first, then the page rows.
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        using var cmd = new SqlCommand(SqlSayimListe, conn) { CommandTimeout = 15 };
        TarihParam(cmd, "@baslangic", baslangic);
        TarihParam(cmd, "@bitis", bitis);
        SayfaBagla(cmd, sayfa, limit, sonSayfa);
        var toplam = 0;
        var sapan = 0;
        var donenSayfa = sayfa;
        decimal ortalama = 0m, medyan = 0m;
        var satirlar = new List<KasaSayimDto>();
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            // If there is no summary row, the totals stay 0 and the requested page number is
            // reported.
            if (await r.ReadAsync(ct))
            {
                toplam = r.GetInt32(0);
                ortalama = r.GetDecimal(1);
                medyan = r.GetDecimal(2);
                sapan = r.GetInt32(3);
                // The page the query actually returned is reported in place of the requested one.
                donenSayfa = r.GetInt32(4);
            }
            // The move to the second result set is needed before the page rows can be read.
            await r.NextResultAsync(ct);
            while (await r.ReadAsync(ct))
                satirlar.Add(SayimOku(r));
        }
        // ToplamSayfa is derived from the total and the limit by KasaKurallari, not read from the
        // query.
        return new KasaSayimSayfaDto
        {
            ToplamKayit = toplam,
            Sayfa = donenSayfa,
            Limit = limit,
            ToplamSayfa = KasaKurallari.ToplamSayfa(toplam, limit),
            Satirlar = satirlar,
            OrtalamaFark = ortalama,
            MedyanFark = medyan,
            SnapshotSapmaAdedi = sapan
        };
    }

    // ---------- Personel ----------

    private static async Task<KasaPersonelDto?> PersonelOkuAsync(
        SqlConnection conn, SqlTransaction tx, int id, CancellationToken ct)
    {
        // The shared card query binds only @id and @silindi = false. Its other filter parameters
        // are sent as typed NULLs so that every parameter the query declares exists.
        using var cmd = new SqlCommand(SqlPersonelKart, conn, tx) { CommandTimeout = 15 };
        Param(cmd, "@id", SqlDbType.Int, id);
        Param(cmd, "@tip", SqlDbType.NVarChar, null, 10);
        Param(cmd, "@aktif", SqlDbType.Bit, null);
        Param(cmd, "@arama", SqlDbType.NVarChar, null, 400);
        Param(cmd, "@silindi", SqlDbType.Bit, false);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? PersonelOku(r) : null;
    }

    // ---------- Personel hareketleri ----------

    private static async Task<KasaPersonelHareketDto?> PersonelHareketOkuAsync(
        SqlConnection conn, SqlTransaction tx, long id, CancellationToken ct)
    {
        using var cmd = new SqlCommand(SqlPersonelHareketTek, conn, tx) { CommandTimeout = 15 };
        cmd.Parameters.AddWithValue("@id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        return await r.ReadAsync(ct) ? PersonelHareketOku(r) : null;
    }

    // ---------- Tek kayıt okuyucular ----------

    private static string KartDurumu(string tip, string adDurumu, bool aktif) =>
        $"{tip} · {adDurumu} · {(aktif ? "aktif" : "pasif")}";

    /// <summary>
    /// The ordinals 0 to 13 must follow the card query's column order. Nullable columns are checked
    /// with IsDBNull, and dates become text through TarihMetni.
    /// </summary>
    private static KasaPersonelDto PersonelOku(SqlDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Ad = r.GetString(1),
        Tip = r.GetString(2),
        Aktif = r.GetBoolean(3),
        AdDurumu = r.GetString(4),
        IseBaslama = r.IsDBNull(5) ? null : TarihMetni(r.GetDateTime(5)),
        ExcelSekme = r.IsDBNull(6) ? null : r.GetString(6),
        Notlar = r.IsDBNull(7) ? null : r.GetString(7),
        Kaynak = r.GetString(8),
        ToplamBorc = r.GetDecimal(9),
        ToplamAlacak = r.GetDecimal(10),
        Bakiye = r.GetDecimal(11),
        HareketSayisi = r.GetInt32(12),
        SonHareketTarihi = r.IsDBNull(13) ? null : TarihMetni(r.GetDateTime(13))
    };

    /// <summary>
    /// The ordinals 0 to 17 must follow SqlPersonelHareketTek. Tarih and OlusturmaT are read as
    /// non-null, while DuzeltmeT stays null until the first edit.
    /// </summary>
    private static KasaPersonelHareketDto PersonelHareketOku(SqlDataReader r) => new()
    {
        Id = r.GetInt64(0),
        PersonelId = r.GetInt32(1),
        PersonelAd = r.IsDBNull(2) ? null : r.GetString(2),
        DefterSira = r.GetInt64(3),
        Tarih = TarihMetni(r.GetDateTime(4)),
        Tur = r.GetString(5),
        Aciklama = r.IsDBNull(6) ? null : r.GetString(6),
        Borc = r.GetDecimal(7),
        Alacak = r.GetDecimal(8),
        SupheliTarih = r.GetBoolean(9),
        GocNotu = r.IsDBNull(10) ? null : r.GetString(10),
        Kaynak = r.GetString(11),
        ExcelSayfa = r.IsDBNull(12) ? null : r.GetString(12),
        ExcelSatir = r.IsDBNull(13) ? null : r.GetInt32(13),
        OlusturanAdi = r.IsDBNull(14) ? null : r.GetString(14),
        OlusturmaT = KasaSaat.FormatYerel(r.GetDateTime(15)),
        DuzeltenAdi = r.IsDBNull(16) ? null : r.GetString(16),
        DuzeltmeT = r.IsDBNull(17) ? null : KasaSaat.FormatYerel(r.GetDateTime(17))
    };

    // ---------- Kasa sayımı ----------

    public async Task<KasaSayimDto> SayimEkleAsync(
        KasaSayimYazim yazim, KasaKullanici kullanici, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // A ledger position given in the request is used as is. Otherwise
            // SayimNoktasiTuretAsync derives one from the count date within the same transaction.
            var defterSira = yazim.DefterSira
                ?? await SayimNoktasiTuretAsync(conn, tx, yazim.Tarih, ct);
            // The ledger balance at that position is captured in the same transaction and stored
            // next to the counted amount, so later ledger edits do not change this snapshot.
            var snapshot = await NoktaBakiyesiAsync(conn, tx, defterSira, ct);
            const string sql = @"
                INSERT INTO dbo.APP_KASA_SAYIM
                    (defter_sira, tarih, sayilan, defter_bakiye_snapshot, notu, kaynak,
                     olusturan_id, olusturan_adi)
                OUTPUT INSERTED.id
                VALUES (@ds, @tarih, @sayilan, @snapshot, @notu, @kaynak, @kid, @kad);";
            long id;
            using (var cmd = new SqlCommand(sql, conn, tx) { CommandTimeout = 15 })
            {
                cmd.Parameters.AddWithValue("@ds", defterSira);
                TarihParam(cmd, "@tarih", yazim.Tarih);
                TutarParam(cmd, "@sayilan", yazim.Sayilan);
                TutarParam(cmd, "@snapshot", snapshot);
                // The note is bound as NVarChar with size 200, and kaynak is fixed to "APP" as for
                // movements.
                Param(cmd, "@notu", SqlDbType.NVarChar, yazim.Notu, 200);
                cmd.Parameters.AddWithValue("@kaynak", "APP");
                KullaniciParam(cmd, kullanici);
                id = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
            }
            // The related id in the log comes from LogIlgili applied to the ledger position, and
            // the snapshot itself is not logged.
            await LogYazAsync(conn, tx, "SAYIM", id,
                "EKLE", new LogAlanlari
                {
                    YeniTarih = yazim.Tarih,
                    YeniMetin2 = yazim.Notu,
                    YeniTutar1 = yazim.Sayilan,
                    YeniIlgiliId = LogIlgili(defterSira)
                }, kullanici, ct);
            // The count is reread inside the transaction to return the stored row. A null result
            // throws and rolls the insert back.
            var dto = await SayimOkuAsync(conn, tx, id, ct)
                ?? throw new InvalidOperationException("Eklenen kasa sayımı geri okunamadı.");
            await tx.CommitAsync(ct);
            return dto;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }
}
