/*
 * Manages person cards in the cash ledger and their statements, covering list, single read,
 * insert, edit, soft delete, undo of a delete and a paged per-person statement. Every write opens
 * its own connection and transaction, changes the card, writes an audit row through LogYazAsync in
 * that same transaction, reads the card back with PersonelOkuAsync and only then commits. Any
 * exception rolls the transaction back and is rethrown. SQL Server uniqueness violations,
 * recognised by BenzersizlikIhlali, become ArgumentException with a user-facing message. A card
 * cannot be deleted while it still has live movements in either movement table.
 */
using System.Collections.Concurrent;
using System.Data;
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Kasa;
using IsYeriApi.Infrastructure.Data;

namespace IsYeriApi.Infrastructure.Repositories;

public sealed partial class KasaRepository : IKasaRepository
{
    /// <summary>
    /// Maps one reader row to KasaHareketDto purely by column ordinal 0–21, so the SELECT feeding
    /// it must list its columns in exactly this order. Each nullable column is checked with
    /// IsDBNull before it is read, and the date is turned into text by TarihMetni.
    /// </summary>
    private static KasaHareketDto HareketOku(SqlDataReader r) => new()
    {
        Id = r.GetInt64(0),
        DefterSira = r.GetInt64(1),
        Tarih = TarihMetni(r.GetDateTime(2)),
        KategoriId = r.IsDBNull(3) ? null : r.GetInt32(3),
        KategoriAd = r.IsDBNull(4) ? null : r.GetString(4),
        KategoriKaynak = r.GetString(5),
        KaynakKategori = r.IsDBNull(6) ? null : r.GetString(6),
        Aciklama = r.IsDBNull(7) ? null : r.GetString(7),
        Giren = r.GetDecimal(8),
        Cikan = r.GetDecimal(9),
        YuruyenBakiye = r.GetDecimal(10),
        PersonelId = r.IsDBNull(11) ? null : r.GetInt32(11),
        PersonelAd = r.IsDBNull(12) ? null : r.GetString(12),
        NakitDisi = r.GetBoolean(13),
        SupheliTarih = r.GetBoolean(14),
        GocNotu = r.IsDBNull(15) ? null : r.GetString(15),
        Kaynak = r.GetString(16),
        ExcelSatir = r.IsDBNull(17) ? null : r.GetInt32(17),
        OlusturanAdi = r.IsDBNull(18) ? null : r.GetString(18),
        OlusturmaT = r.GetDateTime(19),
        DuzeltenAdi = r.IsDBNull(20) ? null : r.GetString(20),
        DuzeltmeT = r.IsDBNull(21) ? null : r.GetDateTime(21),
    };

    // ---------------------------------------------------------------- kişiler

    public async Task<IReadOnlyList<KasaPersonelDto>> GetPersonellerAsync(
        string? tip, bool? aktif, string? arama, bool silinmis,
        CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The shared card query SqlPersonelKart serves this list read. @id is bound as NULL, and
        // the caller's filters go into @tip, @aktif, @arama and @silindi.
        await using var cmd = new SqlCommand(SqlPersonelKart, conn) { CommandTimeout = 15 };
        Param(cmd, "@id", SqlDbType.Int, null);
        Param(cmd, "@tip", SqlDbType.NVarChar, tip, 10);
        Param(cmd, "@aktif", SqlDbType.Bit, aktif);
        // The free search text is first shaped into a LIKE pattern by LikeKalibi and then bound
        // with size 400.
        Param(cmd, "@arama", SqlDbType.NVarChar, KasaKurallari.LikeKalibi(arama), 400);
        Param(cmd, "@silindi", SqlDbType.Bit, silinmis);

        var liste = new List<KasaPersonelDto>();
        // Rows are added in the order the query returns them, so any sorting is decided by the
        // SQL.
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            liste.Add(PersonelOku(r));
        return liste;
    }

    public async Task<KasaPersonelDto?> GetPersonelAsync(int id, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // No transaction is passed here. A null result means no card with this id was read.
        return await PersonelOkuAsync(conn, null, id, ct);
    }

    public async Task<KasaPersonelDto> PersonelEkleAsync(
        KasaPersonelYazim yazim, KasaKullanici kullanici, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // OUTPUT INSERTED.id returns the new identity as the single scalar that
            // ExecuteScalarAsync picks up. kaynak is fixed to "APP" for cards created through this
            // path.
            await using var cmd = new SqlCommand(
                """
                INSERT INTO dbo.APP_KASA_PERSONEL
                    (ad, tip, aktif, ad_durumu, ise_baslama, notlar, kaynak, olusturan_id, olusturan_adi)
                OUTPUT INSERTED.id
                VALUES (@ad, @tip, @aktif, @addur, @ise, @notlar, @kaynak, @kid, @kad);
                """, conn, tx) { CommandTimeout = 15 };
            cmd.Parameters.AddWithValue("@ad", yazim.Ad);
            cmd.Parameters.AddWithValue("@tip", yazim.Tip);
            cmd.Parameters.AddWithValue("@aktif", yazim.Aktif);
            cmd.Parameters.AddWithValue("@addur", yazim.AdDurumu);
            TarihParam(cmd, "@ise", yazim.IseBaslama);
            Param(cmd, "@notlar", SqlDbType.NVarChar, yazim.Notlar, 400);
            cmd.Parameters.AddWithValue("@kaynak", "APP");
            // KullaniciParam binds @kid and @kad, which fill olusturan_id and olusturan_adi.
            KullaniciParam(cmd, kullanici);

            int id;
            try
            {
                id = Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
            }
            catch (SqlException ex) when (BenzersizlikIhlali(ex))
            {
                // This exception leaves the inner try and reaches the outer catch, so the insert
                // is rolled back before the caller sees the message.
                throw new ArgumentException("Bu adda aktif bir kişi zaten var.");
            }

            // The log is written on the same connection and transaction, so the card and its EKLE
            // log row commit or roll back together. YeniMetin2 holds Tip, AdDurumu and Aktif
            // combined into one text by KartDurumu.
            await LogYazAsync(conn, tx, "PERSONEL", id, "EKLE",
                new LogAlanlari
                {
                    YeniTarih = yazim.IseBaslama,
                    YeniMetin1 = yazim.Ad,
                    YeniMetin2 = KartDurumu(yazim.Tip, yazim.AdDurumu, yazim.Aktif),
                },
                kullanici, ct);

            // The read-back runs inside the transaction, so it sees the uncommitted row. If it
            // finds nothing, the throw triggers a rollback.
            var eklenen = await PersonelOkuAsync(conn, tx, id, ct)
                ?? throw new InvalidOperationException("Eklenen kişi kartı geri okunamadı.");
            await tx.CommitAsync(ct);
            return eklenen;
        }
        catch
        {
            // The transaction is rolled back and the original exception is rethrown unchanged.
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    public async Task<KasaPersonelDto?> PersonelDuzeltAsync(
        int id, KasaPersonelYazim yazim, KasaKullanici kullanici,
        CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // The old state is captured before the UPDATE, because the log diff below compares it
            // with the stored new state.
            var eski = await PersonelOkuAsync(conn, tx, id, ct);
            if (eski is null)
            {
                // An unknown id is reported to the caller as null, with nothing changed.
                await tx.RollbackAsync(ct);
                return null;
            }

            // The WHERE clause skips soft-deleted rows, and duzeltme_t is stamped by the server in
            // UTC.
            await using var cmd = new SqlCommand(
                """
                UPDATE dbo.APP_KASA_PERSONEL
                SET ad           = @ad,
                    tip          = @tip,
                    aktif        = @aktif,
                    ad_durumu    = @addur,
                    ise_baslama  = @ise,
                    notlar       = @notlar,
                    duzelten_id  = @kid,
                    duzelten_adi = @kad,
                    duzeltme_t   = SYSUTCDATETIME()
                WHERE id = @id AND silindi = 0;
                """, conn, tx) { CommandTimeout = 15 };
            cmd.Parameters.AddWithValue("@ad", yazim.Ad);
            cmd.Parameters.AddWithValue("@tip", yazim.Tip);
            cmd.Parameters.AddWithValue("@aktif", yazim.Aktif);
            cmd.Parameters.AddWithValue("@addur", yazim.AdDurumu);
            TarihParam(cmd, "@ise", yazim.IseBaslama);
            Param(cmd, "@notlar", SqlDbType.NVarChar, yazim.Notlar, 400);
            KullaniciParam(cmd, kullanici);
            cmd.Parameters.AddWithValue("@id", id);

            // The affected-row count is ignored. Whether the card still exists is decided by the
            // read-back that follows.
            try { await cmd.ExecuteNonQueryAsync(ct); }
            catch (SqlException ex) when (BenzersizlikIhlali(ex))
            {
                throw new ArgumentException("Bu adda aktif bir kişi zaten var.");
            }

            var yeni = await PersonelOkuAsync(conn, tx, id, ct)
                ?? throw new InvalidOperationException("Düzeltilen kişi kartı geri okunamadı.");

            // Yalnizca degisen alanlar: hic degisiklik yoksa log satiri da yok.
            var ihseBaslama = eski.IseBaslama is null ? (DateOnly?)null : TarihCoz(eski.IseBaslama);
            // eski.IseBaslama is held as text and parsed with TarihCoz so it can be compared with
            // the DateOnly? in yazim. If both are null, no date fields are logged.
            var alanlar = new LogAlanlari();
            if (ihseBaslama != yazim.IseBaslama)
            {
                alanlar.EskiTarih = ihseBaslama;
                alanlar.YeniTarih = yazim.IseBaslama;
            }
            // The name is compared with the value read back from the database, not with yazim.Ad,
            // so the log shows what was actually stored.
            if (eski.Ad != yeni.Ad)
            {
                alanlar.EskiMetin1 = eski.Ad;
                alanlar.YeniMetin1 = yeni.Ad;
            }
            // Type, name status and active flag are compared as one combined text. A change in any
            // one of them logs the full old and new combined values.
            var eskiDurum = KartDurumu(eski.Tip, eski.AdDurumu, eski.Aktif);
            var yeniDurum = KartDurumu(yeni.Tip, yeni.AdDurumu, yeni.Aktif);
            if (eskiDurum != yeniDurum)
            {
                alanlar.EskiMetin2 = eskiDurum;
                alanlar.YeniMetin2 = yeniDurum;
            }
            if (!alanlar.Bos)
                await LogYazAsync(conn, tx, "PERSONEL", id, "DUZELT", alanlar, kullanici, ct);

            await tx.CommitAsync(ct);
            return yeni;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    public async Task<KasaPersonelSilSonuc> PersonelSilAsync(
        int id, KasaKullanici kullanici, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // These are filled from the check query and used after its reader is disposed. ad goes
            // into the SIL log row.
            string? ad = null;
            int hareket = 0;
            // One round trip returns the name, the deleted flag, and the live movement count
            // summed over APP_KASA_HAREKET and APP_KASA_PERSONEL_HAREKET.
            await using (var cmd = new SqlCommand(
                """
                SELECT p.ad, p.silindi,
                       (SELECT COUNT(*) FROM dbo.APP_KASA_HAREKET h
                         WHERE h.personel_id = p.id AND h.silindi = 0)
                     + (SELECT COUNT(*) FROM dbo.APP_KASA_PERSONEL_HAREKET x
                         WHERE x.personel_id = p.id AND x.silindi = 0) AS hareket
                FROM dbo.APP_KASA_PERSONEL p
                WHERE p.id = @id;
                """, conn, tx) { CommandTimeout = 15 })
            {
                cmd.Parameters.AddWithValue("@id", id);
                await using var r = await cmd.ExecuteReaderAsync(ct);
                // A missing row and an already deleted row both give Bulunamadi. The reader is
                // closed before the rollback because the connection still has it open.
                if (!await r.ReadAsync(ct) || r.GetBoolean(1))
                {
                    await r.CloseAsync();
                    await tx.RollbackAsync(ct);
                    return KasaPersonelSilSonuc.Bulunamadi;
                }
                ad = r.GetString(0);
                hareket = r.GetInt32(2);
            }
            // Any live movement blocks deletion. For example, 2 cash movements plus 0 person
            // movements gives 2, which returns HareketiVar and leaves the card untouched.
            if (hareket > 0)
            {
                await tx.RollbackAsync(ct);
                return KasaPersonelSilSonuc.HareketiVar;
            }

            // This is a soft delete. The silindi = 0 guard means that if the row was deleted
            // between the check and this UPDATE, 0 rows are affected and Bulunamadi is returned.
            await using (var cmd = new SqlCommand(
                """
                UPDATE dbo.APP_KASA_PERSONEL
                SET silindi = 1, silen_id = @kid, silen_adi = @kad, silme_t = SYSUTCDATETIME()
                WHERE id = @id AND silindi = 0;
                """, conn, tx) { CommandTimeout = 15 })
            {
                KullaniciParam(cmd, kullanici);
                cmd.Parameters.AddWithValue("@id", id);
                var etkilenen = await cmd.ExecuteNonQueryAsync(ct);
                if (etkilenen == 0)
                {
                    await tx.RollbackAsync(ct);
                    return KasaPersonelSilSonuc.Bulunamadi;
                }
            }

            // Only the old name is logged, as EskiMetin1.
            await LogYazAsync(conn, tx, "PERSONEL", id, "SIL",
                new LogAlanlari { EskiMetin1 = ad }, kullanici, ct);
            await tx.CommitAsync(ct);
            return KasaPersonelSilSonuc.Silindi;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>Geri al: ad baska canli kayitla cakisirsa kayit geri alinmaz ve
    /// benzersizlik ihlali <see cref="ArgumentException"/> olarak bildirilir.</summary>
    public async Task<KasaGeriAlSonuc> PersonelGeriAlAsync(
        int id, KasaKullanici kullanici, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            KasaGeriAlSonuc sonuc;
            try
            {
                // GeriAlUygulaAsync is given a status query and an undo UPDATE for the person
                // table, and its result decides what happens next. Clearing silindi can break name
                // uniqueness, which is caught just below.
                sonuc = await GeriAlUygulaAsync(conn, tx,
                    "SELECT silindi FROM dbo.APP_KASA_PERSONEL WHERE id = @id;",
                    """
                    UPDATE dbo.APP_KASA_PERSONEL
                    SET silindi = 0, silen_id = NULL, silen_adi = NULL, silme_t = NULL
                    WHERE id = @id AND silindi = 1;
                    """,
                    id, ct);
            }
            catch (SqlException ex) when (BenzersizlikIhlali(ex))
            {
                throw new ArgumentException(
                    "Bu adda aktif bir kişi zaten var; geri almadan önce o kaydın adını değiştirin.");
            }

            // Every result other than GeriAlindi is rolled back and passed through unchanged.
            if (sonuc != KasaGeriAlSonuc.GeriAlindi)
            {
                await tx.RollbackAsync(ct);
                return sonuc;
            }

            // The restored card may come back null, so each log field is null-guarded rather than
            // throwing.
            var geri = await PersonelOkuAsync(conn, tx, id, ct);
            await LogYazAsync(conn, tx, "PERSONEL", id, "GERIAL",
                new LogAlanlari
                {
                    YeniTarih = geri?.IseBaslama is null ? null : TarihCoz(geri.IseBaslama),
                    YeniMetin1 = geri?.Ad,
                    YeniMetin2 = geri is null ? null : KartDurumu(geri.Tip, geri.AdDurumu, geri.Aktif),
                },
                kullanici, ct);
            await tx.CommitAsync(ct);
            return sonuc;
        }
        catch
        {
            await tx.RollbackAsync(ct);
            throw;
        }
    }

    public async Task<KasaEkstreDto?> GetPersonelEkstresiAsync(
        int personelId, DateOnly? baslangic, DateOnly? bitis,
        int sayfa, int limit, bool sonSayfa, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // A missing person returns null before the statement query runs at all.
        var personel = await PersonelOkuAsync(conn, null, personelId, ct);
        if (personel is null) return null;

        await using var cmd = new SqlCommand(SqlEkstre, conn) { CommandTimeout = 15 };
        cmd.Parameters.AddWithValue("@pid", personelId);
        TarihParam(cmd, "@baslangic", baslangic);
        TarihParam(cmd, "@bitis", bitis);
        // SayfaBagla binds the paging parameters, including the sonSayfa flag.
        SayfaBagla(cmd, sayfa, limit, sonSayfa);

        // If the summary row is missing, the totals stay zero and the requested page number is
        // returned.
        int toplam = 0, donenSayfa = sayfa;
        decimal borc = 0, alacak = 0, acilis = 0;
        var satirlar = new List<KasaEkstreSatirDto>();
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // The first result set is a single summary row with total row count, debit total, credit
        // total, opening balance and the page actually served.
        if (await r.ReadAsync(ct))
        {
            toplam = r.GetInt32(0);
            borc = r.GetDecimal(1);
            alacak = r.GetDecimal(2);
            acilis = r.GetDecimal(3);
            // The served page is taken from the query, so it can differ from the requested sayfa.
            donenSayfa = r.GetInt32(4);
        }
        // This moves to the second result set, which holds the rows of the requested page.
        await r.NextResultAsync(ct);
        while (await r.ReadAsync(ct))
        {
            var kaynakTablo = r.GetString(1);
            satirlar.Add(new KasaEkstreSatirDto
            {
                Id = r.GetInt64(0),
                KaynakTablo = kaynakTablo,
                Tarih = TarihMetni(r.GetDateTime(2)),
                Tur = r.GetString(3),
                Aciklama = r.IsDBNull(4) ? null : r.GetString(4),
                Borc = r.GetDecimal(5),
                Alacak = r.GetDecimal(6),
                YuruyenBakiye = r.GetDecimal(7),
                DefterSira = r.GetInt64(8),
                SupheliTarih = r.GetBoolean(9),
                Kaynak = r.GetString(10),
                Duzenlenebilir = !string.Equals(kaynakTablo, "KASA",
                    StringComparison.Ordinal),
            });
        }
        // The closing balance is derived by KapanisTuret from the opening balance, debit and
        // credit, and ToplamSayfa is derived from the total count and limit.
        return new KasaEkstreDto
        {
            Personel = personel,
            AcilisBakiye = acilis,
            KapanisBakiye = KasaKurallari.KapanisTuret(acilis, borc, alacak),
            ToplamBorc = borc,
            ToplamAlacak = alacak,
            ToplamKayit = toplam,
            Sayfa = donenSayfa,
            Limit = limit,
            ToplamSayfa = KasaKurallari.ToplamSayfa(toplam, limit),
            Satirlar = satirlar,
        };
    }

    public async Task<KasaPersonelHareketDto?> GetPersonelHareketAsync(
        long id, CancellationToken ct = default)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The movement is read with no transaction, and null is returned when it is not found.
        return await PersonelHareketOkuAsync(conn, null, id, ct);
    }
}
