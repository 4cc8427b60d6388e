/*
 * Corrects one stored cash count inside a single transaction: it reads the current row, updates
 * it, reads it back and writes an audit log entry before committing. A missing record gives null
 * after a rollback. The ledger balance snapshot is fetched and overwritten only when the ledger
 * point changes. The log records only the fields that differ between the before and after reads.
 * Any exception rolls the whole change back.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Kasa;

namespace IsYeriApi.Infrastructure.Repositories;

public sealed partial class KasaRepository : IKasaRepository
{
    public async Task<KasaSayimDto?> SayimDuzeltAsync(long id,
        KasaSayimYazim yazim, KasaKullanici kullanici, CancellationToken ct)
    {
        await using var con = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var tx = (SqlTransaction)await con.BeginTransactionAsync(ct);
        try
        {
            // This before-image is kept to diff against the re-read row for the log.
            var onceki = await SayimOkuAsync(con, tx, id, ct);
            if (onceki is null)
            {
                await tx.RollbackAsync(ct);
                return null;
            }

            // Düzeltme: defter_sira yalnız yazımda geldiyse değişir (DefterSira null = dokunma).
            var defterSira = yazim.DefterSira ?? onceki.DefterSira;
            var noktaDegisti = defterSira != onceki.DefterSira;
            // Example: stored DefterSira 3 and yazim.DefterSira null gives 3, so noktaDegisti is
            // false, notSnap stays null and the CASE keeps the existing snapshot.
            decimal? notSnap = noktaDegisti
                ? await NoktaBakiyesiAsync(con, tx, defterSira, ct)
                : (decimal?)null;
            using (var cmd = new SqlCommand(@"
                UPDATE dbo.APP_KASA_SAYIM
                SET defter_sira  = @ds,
                    tarih        = @tarih,
                    sayilan      = @sayilan,
                    defter_bakiye_snapshot = CASE WHEN @noktaDegisti = 1
                                                  THEN @snapshot ELSE defter_bakiye_snapshot END,
                    notu         = @notu,
                    duzelten_id  = @kid,
                    duzelten_adi = @kad,
                    duzeltme_t   = SYSUTCDATETIME()
                WHERE id = @id AND silindi = 0;", con, tx))
            {
                cmd.CommandTimeout = 15;
                cmd.Parameters.AddWithValue("@ds", defterSira);
                TarihParam(cmd, "@tarih", yazim.Tarih);
                TutarParam(cmd, "@sayilan", yazim.Sayilan);
                cmd.Parameters.AddWithValue("@noktaDegisti", noktaDegisti);
                TutarParam(cmd, "@snapshot", notSnap);
                Param(cmd, "@notu", SqlDbType.NVarChar, yazim.Notu, 200);
                KullaniciParam(cmd, kullanici);
                cmd.Parameters.AddWithValue("@id", id);
                // The affected row count is not checked; the re-read below detects a row that
                // could not be found again.
                await cmd.ExecuteNonQueryAsync(ct);
            }

            // Reading back returns the values as stored, including the server-set duzeltme_t.
            var sonuc = await SayimOkuAsync(con, tx, id, ct)
                ?? throw new InvalidOperationException("Düzeltilen kasa sayımı geri okunamadı.");
            var onceTarih = TarihCoz(onceki.Tarih);
            var al = new LogAlanlari();
            if (onceTarih != yazim.Tarih) { al.EskiTarih = onceTarih; al.YeniTarih = yazim.Tarih; }
            if (onceki.Notu != sonuc.Notu) { al.EskiMetin2 = onceki.Notu; al.YeniMetin2 = sonuc.Notu; }
            if (onceki.Sayilan != sonuc.Sayilan) { al.EskiTutar1 = onceki.Sayilan; al.YeniTutar1 = sonuc.Sayilan; }
            if (onceki.DefterSira != sonuc.DefterSira)
            { al.EskiIlgiliId = LogIlgili(onceki.DefterSira); al.YeniIlgiliId = LogIlgili(sonuc.DefterSira); }
            // Writing the log inside the same transaction makes it commit or roll back together
            // with the update.
            if (!al.Bos)
                await LogYazAsync(con, tx, "SAYIM", id, "DUZELT", al, kullanici, ct);

            await tx.CommitAsync(ct);
            return sonuc;
        }
        catch
        {
            // This also covers the re-read exception, so no partial correction is kept.
            await tx.RollbackAsync(ct);
            throw;
        }
    }
}
