/*
 * Reads header rows from a SQL command into a list of GunlukBaslik records, each wrapping a
 * GunlukFiyatDegisimBelgeDto plus the fields kept beside it, and declares a private record for one
 * read offer line.
 */
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Irsaliye;
using IsYeriApi.Common;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    private static async Task<List<GunlukBaslik>> GunlukBaslikTaraAsync(SqlCommand cmd, DateTime varsayilanTarih)
    {
        var result = new List<GunlukBaslik>();
        using var reader = await cmd.ExecuteReaderAsync();

        // Turns a database null into a C# null and any other value into its string form, so absent
        // text columns stay null.
        string? Metin(string kolon) => reader[kolon] == DBNull.Value ? null : reader[kolon].ToString();

        while (await reader.ReadAsync())
        {
            // A null tarih falls back to varsayilanTarih, a present one keeps only its date part,
            // and a null durum becomes FIYAT_BEKLIYOR.
            var dto = new GunlukFiyatDegisimBelgeDto
            {
                Seri = Metin("seri"),
                Sira = reader.GetInt32OrZero("sira"),
                Tarih = reader["tarih"] != DBNull.Value ? Convert.ToDateTime(reader["tarih"]).Date : varsayilanTarih,
                CariKod = Metin("cari_kod"),
                CariUnvan = Metin("cari_unvan"),
                SrmrkKodu = Metin("srmrk_kodu"),
                SrmrkIsim = Metin("srmrk_isim"),
                Plasiyer = Metin("satici_kodu"),
                Durum = Metin("durum") ?? "FIYAT_BEKLIYOR",
                FiyatlayanAdi = Metin("fiyatlayan_adi"),
                FiyatT = UtcOrNull(reader["fiyat_t"]),
                OnaylayanAdi = Metin("onaylayan_adi"),
                OnayT = UtcOrNull(reader["onay_t"]),
                GonderenAdi = Metin("gonderen_adi"),
                GonderimT = UtcOrNull(reader["gonderim_t"])
            };
            // A null fatura_guid becomes an empty string, and a null fiyatlama_id or
            // vade_override_gun stays null.
            result.Add(new GunlukBaslik(
                Metin("fatura_guid") ?? "",
                dto,
                Metin("srmrk_kodu"),
                reader.GetInt32OrNull("vade_override_gun"),
                reader["fiyatlama_id"] != DBNull.Value ? Convert.ToInt64(reader["fiyatlama_id"]) : null));
        }
        return result;
    }

    /// <summary>
    /// Holds one offer line's matching rule together with its series, order number, line number,
    /// date, unit price and salesperson.
    /// </summary>
    private sealed record TeklifSatirOkuma(IsYeriApi.Common.TeklifBaglamaKurali.SipSatiri Kural, string? Seri, int Sira, int SatirNo, DateTime Tarih, decimal BirimFiyat, string? Plasiyer);
}
