/*
 * Reads the cash audit log and builds a cash summary from SQL Server, each method opening its own
 * connection from _connectionFactory with a 15-second command timeout. GetLogAsync maps every log
 * row of one table and record into a KasaLogDto, turning database nulls into nulls. GetOzetAsync
 * runs the SqlOzet batch and reads its three result sets in order: totals, then the per-category
 * breakdown, then the latest count. It then assembles a KasaOzetDto from them. Dates are turned
 * into text through TarihMetni, and date parameters are bound through TarihParam, both shared with
 * the rest of the partial class.
 */
using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Kasa;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// APP_KASA_LOG üzerinden okuma ve APP_KASA_SAYIM üzerinden sayım işlemleri.
/// </summary>
public sealed partial class KasaRepository : IKasaRepository
{
    public async Task<IReadOnlyList<KasaLogDto>> GetLogAsync(string tablo, long kayitId, CancellationToken ct)
    {
        await using var baglanti = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // The query matches both the table name and the record id, and sorts rows by ascending id.
        await using var komut = new SqlCommand(@"
            SELECT id, tablo, kayit_id, islem,
                   eski_tarih, yeni_tarih, eski_metin1, yeni_metin1, eski_metin2, yeni_metin2,
                   eski_tutar1, yeni_tutar1, eski_tutar2, yeni_tutar2,
                   eski_ilgili_id, yeni_ilgili_id, kullanici_adi, islem_t
            FROM dbo.APP_KASA_LOG
            WHERE tablo = @tablo AND kayit_id = @kayit
            ORDER BY id;", baglanti) { CommandTimeout = 15 };
        komut.Parameters.AddWithValue("@tablo", tablo);
        komut.Parameters.AddWithValue("@kayit", kayitId);
        var sonuc = new List<KasaLogDto>();
        await using var r = await komut.ExecuteReaderAsync(ct);
        // When no log rows match, the method returns an empty list, not null.
        while (await r.ReadAsync(ct))
            sonuc.Add(new KasaLogDto
            {
                Id = r.GetInt64(0), Tablo = r.GetString(1), KayitId = r.GetInt64(2), Islem = r.GetString(3),
                EskiTarih = r.IsDBNull(4) ? null : TarihMetni(r.GetDateTime(4)),
                YeniTarih = r.IsDBNull(5) ? null : TarihMetni(r.GetDateTime(5)),
                EskiMetin1 = r.IsDBNull(6) ? null : r.GetString(6),
                YeniMetin1 = r.IsDBNull(7) ? null : r.GetString(7),
                EskiMetin2 = r.IsDBNull(8) ? null : r.GetString(8),
                YeniMetin2 = r.IsDBNull(9) ? null : r.GetString(9),
                EskiTutar1 = r.IsDBNull(10) ? null : r.GetDecimal(10),
                YeniTutar1 = r.IsDBNull(11) ? null : r.GetDecimal(11),
                EskiTutar2 = r.IsDBNull(12) ? null : r.GetDecimal(12),
                YeniTutar2 = r.IsDBNull(13) ? null : r.GetDecimal(13),
                EskiIlgiliId = r.IsDBNull(14) ? null : r.GetInt32(14),
                YeniIlgiliId = r.IsDBNull(15) ? null : r.GetInt32(15),
                KullaniciAdi = r.IsDBNull(16) ? null : r.GetString(16),
                IslemT = r.GetDateTime(17)
            });
        return sonuc;
    }

    public async Task<KasaOzetDto> GetOzetAsync(DateOnly? baslangic, DateOnly? bitis, CancellationToken ct)
    {
        await using var baglanti = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var komut = new SqlCommand(SqlOzet, baglanti) { CommandTimeout = 15 };
        // Null bounds are passed to TarihParam as they are, so whether a missing bound means
        // open-ended is decided there and in SqlOzet.
        TarihParam(komut, "@baslangic", baslangic);
        TarihParam(komut, "@bitis", bitis);

        // These defaults are kept when the totals set or the count set has no row, so an empty
        // result gives zero totals, no categories and a null SonSayim.
        decimal acilis = 0, giren = 0, cikan = 0;
        int hareket = 0, belirsiz = 0, supheli = 0;
        var kategoriler = new List<KasaOzetKategoriDto>();
        KasaSonSayimDto? son = null;

        await using (var r = await komut.ExecuteReaderAsync(ct))
        {
            if (await r.ReadAsync(ct))
            {
                acilis = r.GetDecimal(0); giren = r.GetDecimal(1); cikan = r.GetDecimal(2);
                hareket = r.GetInt32(3); belirsiz = r.GetInt32(4); supheli = r.GetInt32(5);
            }
            // Each NextResultAsync call must run even when the previous set was empty, or the next
            // loop would still be reading the wrong set.
            await r.NextResultAsync(ct);
            while (await r.ReadAsync(ct))
                kategoriler.Add(new KasaOzetKategoriDto
                {
                    KategoriId = r.IsDBNull(0) ? null : r.GetInt32(0),
                    KategoriAd = r.IsDBNull(1) ? null : r.GetString(1),
                    Giren = r.GetDecimal(2), Cikan = r.GetDecimal(3), Adet = r.GetInt32(4)
                });
            await r.NextResultAsync(ct);
            if (await r.ReadAsync(ct))
            {
                // Fark is counted minus book balance, so counting 1050 against a book balance of
                // 1000 gives 50, and counting 980 gives -20.
                var sayilan = r.GetDecimal(2);
                var defter = r.GetDecimal(3);
                son = new KasaSonSayimDto
                {
                    Id = r.GetInt64(0), Tarih = TarihMetni(r.GetDateTime(1)),
                    Sayilan = sayilan, DefterBakiye = defter, Fark = sayilan - defter
                };
            }
        }
        return new KasaOzetDto
        {
            Baslangic = baslangic is null ? null : TarihMetni(baslangic.Value),
            Bitis = bitis is null ? null : TarihMetni(bitis.Value),
            AcilisBakiye = acilis, Giren = giren, Cikan = cikan,
            KapanisBakiye = KasaKurallari.KapanisTuret(acilis, giren, cikan),
            HareketSayisi = hareket, KategoriKirilimi = kategoriler, SonSayim = son,
            BelirsizKategoriAdet = belirsiz, SupheliTarihAdet = supheli
        };
    }
}
