/*
 * Edits and adds receipt lines, reads a cari note, and looks up accounting account names, each
 * through parameterized SQL on a connection that the method opens from factory and disposes
 * itself. The edit and add methods follow the same path: they bind the user, the access scope and
 * the line values, run one SQL batch with ExecuteScalarAsync, and map the single integer it
 * returns onto a result enum. No state is shared between calls. The private helpers only add
 * parameters or rename tokens in SQL text.
 */
namespace IsYeriApi.Infrastructure.Repositories;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

/// <summary>
/// Tahsilat makbuzu düzeltme repository'si (bkz. <see cref="ITahsilatMakbuzRepository"/>).
///
/// <para><b>Para güvenliği:</b> Mikro cha_Guid bulunamazsa <see cref="MakbuzDuzeltSonuc.MikrodaYok"/> (2) KAPISI,
/// Mikro satırı OLMADAN APP'e kayıt yazılmasını engeller (bkz. <see cref="DuzeltSql"/> §2). Sonrasında yevmiye
/// dengesi korunur.</para>
/// </summary>
public sealed partial class TahsilatMakbuzRepository : ITahsilatMakbuzRepository
{
    /// <summary>
    /// Appends "_" and the index to every KalemTokenRx match in the CSV. With i = 3, each matched
    /// token T becomes T_3, so one values template can be repeated per line with distinct parameter
    /// names.
    /// </summary>
    private static string Suffix(string valuesCsv, int i) =>
        KalemTokenRx.Replace(valuesCsv, m => m.Value + "_" + i.ToString());

    private static void KapsamParametreleri(SqlCommand cmd, int kullaniciId, bool tamErisim, string? temsilciKodlari)
    {
        cmd.Parameters.AddWithValue("@uid", kullaniciId);
        cmd.Parameters.AddWithValue("@tamErisim", tamErisim);
        cmd.Parameters.AddWithValue("@team",
            !string.IsNullOrWhiteSpace(temsilciKodlari) ? (object)temsilciKodlari : DBNull.Value);
    }

    /// <summary>
    /// The batch decides the outcome and reports it as one integer code. The method only binds
    /// parameters and translates that code, so any new code in the SQL also needs an arm in the
    /// switch below.
    /// </summary>
    public async Task<MakbuzDuzeltSonuc> KalemDuzeltAsync(
        long kalemId, MakbuzKalemDuzeltParam p,
        int kullaniciId, string? kullaniciAdi, bool tamErisim, string? temsilciKodlari,
        CancellationToken ct = default)
    {
        await using var conn = await factory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(DuzeltSql, conn) { CommandTimeout = 60 };
        cmd.Parameters.AddWithValue("@id", kalemId);
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
        KapsamParametreleri(cmd, kullaniciId, tamErisim, temsilciKodlari);
        // When Kirp returns null, an empty string is sent, so these text parameters never reach
        // the SQL as NULL.
        cmd.Parameters.AddWithValue("@duzeltenAdi", Kirp(kullaniciAdi, 64) ?? string.Empty);
        // Only the date part of Vade is sent, so the time of day is dropped.
        cmd.Parameters.Add("@vade", System.Data.SqlDbType.DateTime).Value = p.Vade.Date;
        // The decimal is declared as (18,2) explicitly, so the server does not infer precision and
        // scale from the value itself.
        cmd.Parameters.Add("@tutarDec", System.Data.SqlDbType.Decimal).Precision = 18;
        cmd.Parameters["@tutarDec"].Scale = 2;
        cmd.Parameters["@tutarDec"].Value = p.Tutar;
        cmd.Parameters.AddWithValue("@aciklama", Kirp(p.Aciklama, 127) ?? string.Empty);
        cmd.Parameters.AddWithValue("@cekno", Kirp(p.CekSenetNo, 50) ?? string.Empty);
        cmd.Parameters.AddWithValue("@banka", Kirp(p.Banka, 50) ?? string.Empty);
        cmd.Parameters.AddWithValue("@sube", Kirp(p.Sube, 50) ?? string.Empty);
        cmd.Parameters.AddWithValue("@borclu", Kirp(p.Borclu, 50) ?? string.Empty);
        cmd.Parameters.AddWithValue("@kesideyeri", Kirp(p.Kesideyeri, 50) ?? string.Empty);
        cmd.Parameters.AddWithValue("@kasaAd", Kirp(p.KasaAd, 64) ?? string.Empty);
        var res = await cmd.ExecuteScalarAsync(ct);
        // A null or DBNull result becomes 0. Both 0 and any code outside 1 to 8 fall to the
        // default arm and return KalemYok.
        var kod = res is null or DBNull ? 0 : Convert.ToInt32(res);
        return kod switch
        {
            1 => MakbuzDuzeltSonuc.NakitKalem,
            2 => MakbuzDuzeltSonuc.MikrodaYok,
            3 => MakbuzDuzeltSonuc.Kilitli,
            4 => MakbuzDuzeltSonuc.Guncellendi,
            5 => MakbuzDuzeltSonuc.YevmiyeDengesiz,
            6 => MakbuzDuzeltSonuc.ErisimYok,
            7 => MakbuzDuzeltSonuc.Kapatilmis,
            8 => MakbuzDuzeltSonuc.TeslimEdilmis,
            _ => MakbuzDuzeltSonuc.KalemYok
        };
    }

    /// <summary>
    /// Adds one line to the receipt makbuzId. The parameter names carry the _0 suffix, which is the
    /// form Suffix produces with i = 0.
    /// </summary>
    public async Task<MakbuzKalemEkleSonuc> KalemEkleAsync(
        long makbuzId, MakbuzKalemParam kalem,
        int kullaniciId, string? kullaniciAdi, bool tamErisim, string? temsilciKodlari,
        CancellationToken ct = default)
    {
        await using var conn = await factory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(KalemEkleSql, conn) { CommandTimeout = 60 };
        cmd.Parameters.AddWithValue("@id", makbuzId);
        cmd.Parameters.AddWithValue("@kullaniciId", kullaniciId);
        KapsamParametreleri(cmd, kullaniciId, tamErisim, temsilciKodlari);
        cmd.Parameters.AddWithValue("@duzeltenAdi", Kirp(kullaniciAdi, 64) ?? string.Empty);
        cmd.Parameters.AddWithValue("@cinsi_0", kalem.Tip);
        var tutar = cmd.Parameters.Add("@tutarDec_0", SqlDbType.Decimal);
        tutar.Precision = 18;
        tutar.Scale = 2;
        tutar.Value = kalem.Tutar;
        // Vade is optional here: null is sent as DBNull, otherwise only its date part is sent.
        cmd.Parameters.Add("@vadeDate_0", SqlDbType.DateTime).Value = (object?)kalem.Vade?.Date ?? DBNull.Value;
        cmd.Parameters.AddWithValue("@aciklamaIn_0", Kirp(kalem.Aciklama, 127) ?? string.Empty);
        cmd.Parameters.AddWithValue("@kasa_0", Kirp(kalem.KasaKod, 25) ?? string.Empty);
        cmd.Parameters.AddWithValue("@kasaIsmi_0", Kirp(kalem.KasaAd, 64) ?? string.Empty);
        cmd.Parameters.AddWithValue("@cekno_0", Kirp(kalem.CekSenetNo, 50) ?? string.Empty);
        cmd.Parameters.AddWithValue("@banka_0", Kirp(kalem.Banka, 50) ?? string.Empty);
        cmd.Parameters.AddWithValue("@sube_0", Kirp(kalem.Sube, 50) ?? string.Empty);
        cmd.Parameters.AddWithValue("@borcluIn_0", Kirp(kalem.Borclu, 50) ?? string.Empty);
        cmd.Parameters.AddWithValue("@kesideyeri_0", Kirp(kalem.Kesideyeri, 50) ?? string.Empty);
        cmd.Parameters.AddWithValue("@vdaire_0", Kirp(kalem.VergiDairesi, 40) ?? string.Empty);
        cmd.Parameters.AddWithValue("@sehir_0", Kirp(kalem.Sehir, 50) ?? string.Empty);
        var res = await cmd.ExecuteScalarAsync(ct);
        // As in the edit method, a null result or an unknown code maps to MakbuzYok.
        var kod = res is null or DBNull ? 0 : Convert.ToInt32(res);
        return kod switch
        {
            1 => MakbuzKalemEkleSonuc.NakitMakbuz,
            2 => MakbuzKalemEkleSonuc.MikrodaYok,
            3 => MakbuzKalemEkleSonuc.Kilitli,
            4 => MakbuzKalemEkleSonuc.Eklendi,
            5 => MakbuzKalemEkleSonuc.YevmiyeDengesiz,
            6 => MakbuzKalemEkleSonuc.ErisimYok,
            7 => MakbuzKalemEkleSonuc.Kapatilmis,
            8 => MakbuzKalemEkleSonuc.TeslimEdilmis,
            _ => MakbuzKalemEkleSonuc.MakbuzYok
        };
    }

    // ------- Cari-not lookup -------

    public async Task<string?> CariNotAsync(string cariKod, CancellationToken ct = default)
    {
        await using var conn = await factory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(CariNotSql, conn) { CommandTimeout = 15 };
        // The parameter is typed NVarChar with a fixed size of 40.
        cmd.Parameters.Add("@cari", System.Data.SqlDbType.NVarChar, 40).Value = cariKod;
        var v = await cmd.ExecuteScalarAsync(ct);
        // Returns null when there is no row, when the value is not a string, or when it is empty
        // or whitespace.
        return v is string s && !string.IsNullOrWhiteSpace(s) ? s : null;
    }

    // ------- Kimlik / tarih parametreleri -------

    private static void KimlikParametreleri(SqlCommand cmd, int olusturanId, DateTime olusturmaT)
    {
        cmd.Parameters.Add("@oid", SqlDbType.Int).Value = olusturanId;
        // A DateTime2 with scale 0 drops fractional seconds from olusturmaT.
        cmd.Parameters.Add(new SqlParameter("@ot", SqlDbType.DateTime2) { Scale = 0, Value = olusturmaT });
    }

    // ------- Muhasebe hesap adları -------

    public async Task<IReadOnlyDictionary<string, string>> MuhasebeHesaplariAsync(
        IReadOnlyCollection<string> kodlar, CancellationToken ct = default)
    {
        // The dictionary uses DbCollation.Comparer, so callers' lookups compare keys the same way
        // the query input was deduplicated.
        var sonuc = new Dictionary<string, string>(DbCollation.Comparer);
        // Null input counts as empty. Blank codes are removed and the rest are trimmed and
        // deduplicated: [" 100 ", "100", ""] becomes ["100"].
        var liste = (kodlar ?? []).Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()).Distinct(DbCollation.Comparer).ToList();
        // Returning early skips the connection and avoids building an empty IN () clause.
        if (liste.Count == 0) return sonuc;
        // Only generated placeholders such as @k0 and @k1 are concatenated into the SQL text; the
        // codes themselves travel as parameters.
        var adlar = liste.Select((_, i) => $"@k{i}").ToList();
        await using var conn = await factory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand(
            "\nSELECT muh_hesap_kod, ISNULL(muh_hesap_isim1, N'') AS muh_hesap_isim1\nFROM dbo.MUHASEBE_HESAP_PLANI\nWHERE muh_hesap_kod IN (" + string.Join(", ", adlar) + ");",
            conn) { CommandTimeout = 30 };
        for (var i = 0; i < liste.Count; i++)
            cmd.Parameters.Add(adlar[i], SqlDbType.NVarChar, Math.Max(40, liste[i].Length)).Value = liste[i];
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Codes coming back from the database are trimmed and empty ones are skipped. If two
            // rows share a code under the comparer, the later name overwrites the earlier one.
            var kod = r.IsDBNull(0) ? "" : r.GetString(0).Trim();
            if (kod.Length > 0)
                sonuc[kod] = r.IsDBNull(1) ? "" : r.GetString(1).Trim();
        }
        return sonuc;
    }
}
