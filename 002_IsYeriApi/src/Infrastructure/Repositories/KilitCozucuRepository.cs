/*
 * Asks the stored procedure dbo.APP_KilitCoz for a lock-resolution decision and maps its first
 * result row into a KilitCozumu. The kur flag is passed through unchanged as the @kur bit
 * parameter, and its effect is decided inside the procedure. Most failures become results rather
 * than exceptions: a missing row gives HEDEF_YOK, the SQL error numbers in KuruluDegilKodlari give
 * KilitCozumu.KuruluDegil, and any other SqlException gives a HATA result that carries the error
 * number and message. Cancellation requested through ct is rethrown.
 */
using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public class KilitCozucuRepository : IKilitCozucuRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    /// <summary>
    /// Used as the command timeout in seconds. A timeout surfaces as a SqlException whose number is
    /// not in KuruluDegilKodlari, so it reaches the HATA branch.
    /// </summary>
    private const int KomutTimeoutSn = 20;

    public KilitCozucuRepository(SqlConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    public async Task<KilitCozumu> CozAsync(bool kur, CancellationToken ct = default)
    {
        try
        {
            await using var cn = await _connectionFactory.CreateOpenConnectionAsync(ct);
            await using var cmd = new SqlCommand("dbo.APP_KilitCoz", cn)
            {
                CommandType    = CommandType.StoredProcedure,
                CommandTimeout = KomutTimeoutSn
            };
            cmd.Parameters.Add("@kur", SqlDbType.Bit).Value = kur;

            await using var r = await cmd.ExecuteReaderAsync(ct);
            // Only the first row is read; any later rows or result sets are ignored.
            if (!await r.ReadAsync(ct))
                return new KilitCozumu("HEDEF_YOK", null, null, null, null, null, null, null,
                    "Procedure satır döndürmedi.", null, null, null);

            // Columns are found by name, so a column the procedure does not return becomes null,
            // and a missing or NULL karar falls back to HATA.
            return new KilitCozumu(
                Karar:              Metin(r, "karar") ?? "HATA",
                HedefSpid:          Sayi(r, "hedef_spid"),
                HedefProgram:       Metin(r, "hedef_program"),
                BostaSn:            Sayi(r, "bosta_sn"),
                BloklananAdet:      Sayi(r, "bloklanan_adet"),
                EnUzunBeklemeSn:    Sayi(r, "en_uzun_bekleme_sn"),
                KilitliTablolar:    Metin(r, "kilitli_tablolar"),
                BloklananLoginler:  Metin(r, "bloklanan_loginler"),
                Sonuc:              Metin(r, "sonuc"),
                Sinif:              Metin(r, "sinif"),
                TranAcikSn:         Sayi(r, "tran_acik_sn"),
                TranLogKayit:       Sayi(r, "tran_log_kayit"));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (SqlException ex) when (KuruluDegilKodlari.Contains(ex.Number))
        {
            // This filter runs before the general SqlException handler below, so any number listed
            // in KuruluDegilKodlari maps to the shared KuruluDegil result instead of an error
            // text.
            return KilitCozumu.KuruluDegil;
        }
        catch (SqlException ex)
        {
            var mesaj = $"SQL {ex.Number}: {ex.Message}";
            return new KilitCozumu("HATA", null, null, null, null, null, null, null, mesaj, null, null, null);
        }
    }

    /// <summary>
    /// Searched with Contains for each caught SqlException; adding a number here moves that error
    /// from HATA to KuruluDegil.
    /// </summary>
    private static readonly int[] KuruluDegilKodlari = { 2812, 229, 300, 208 };

    private static string? Metin(SqlDataReader r, string kolon)
    {
        var i = Sira(r, kolon);
        // Any column type is rendered through ToString and trimmed, so numeric columns also read
        // as text; an absent column or NULL gives null.
        return i < 0 || r.IsDBNull(i) ? null : r.GetValue(i)?.ToString()?.Trim();
    }

    private static int? Sayi(SqlDataReader r, string kolon)
    {
        var i = Sira(r, kolon);
        // Convert.ToInt32 rounds decimals half-to-even (2.5 gives 2). A value outside the int
        // range throws OverflowException, which none of the catch clauses above handle.
        return i < 0 || r.IsDBNull(i) ? null : Convert.ToInt32(r.GetValue(i));
    }

    private static int Sira(SqlDataReader r, string kolon)
    {
        // A linear, case-insensitive name search where the first matching column wins. Returning
        // -1 lets callers treat an absent column as null, where GetOrdinal would throw.
        for (var i = 0; i < r.FieldCount; i++)
            if (string.Equals(r.GetName(i), kolon, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }
}
