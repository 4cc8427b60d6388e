using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Common;

/// <summary>
/// Çalışma firmalarının Mikro'daki ünvanı: bakım turu Mikro'dan okur, görünen ad yazılı değilse
/// (ya da yalnız kod / veritabanı adıysa) bu ünvan kullanılır.
/// </summary>
public static class FirmaUnvani
{
    private const int KisaUzunluk = 40;

    private static readonly ConcurrentDictionary<string, string> Unvanlar = new(StringComparer.OrdinalIgnoreCase);

    private static readonly Regex Bosluklar = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Yazılı ad boşsa, firma koduysa ya da Mikro veritabanının adıysa gerçek ünvana bakılır.
    /// </summary>
    public static bool YedekGerekir(string kod, string yazili, string mikroVeritabani)
        => string.IsNullOrWhiteSpace(yazili)
           || yazili.Trim().Equals(kod?.Trim(), StringComparison.OrdinalIgnoreCase)
           || yazili.Trim().Equals(mikroVeritabani?.Trim(), StringComparison.OrdinalIgnoreCase);

    public static string? Oku(string kod) => Unvanlar.TryGetValue(kod, out var unvan) ? unvan : null;

    public static void Yaz(string kod, string unvan)
    {
        if (!string.IsNullOrWhiteSpace(unvan))
            Unvanlar[kod] = unvan.Trim();
    }

    /// <summary>Boşlukları sadeleştirir; uzun ünvanı kelime sınırında keser.</summary>
    public static string Kisalt(string unvan)
    {
        var temiz = Bosluklar.Replace(unvan ?? "", " ").Trim();
        if (temiz.Length <= KisaUzunluk)
            return temiz;
        var kes = temiz.LastIndexOf(' ', KisaUzunluk);
        return (kes > 0 ? temiz[..kes] : temiz[..KisaUzunluk]).TrimEnd() + "…";
    }

    /// <summary>Mikro firma veritabanının ilk geçerli FIRMALAR satırındaki ünvan; okunamazsa null.</summary>
    public static async Task<string?> MikrodanOkuAsync(SqlConnection conn, string mikroVeritabani, CancellationToken ct, int zamanAsimiSaniye = 15)
    {
        try
        {
            await using var cmd = new SqlCommand(
                "SELECT TOP 1 fir_unvan FROM " + VeritabaniKimligi.FirmaTablosu(mikroVeritabani, "FIRMALAR") +
                " WHERE ISNULL(fir_iptal, 0) = 0 ORDER BY fir_sirano", conn) { CommandTimeout = zamanAsimiSaniye };
            var unvan = (await cmd.ExecuteScalarAsync(ct)) as string;
            return string.IsNullOrWhiteSpace(unvan) ? null : unvan.Trim();
        }
        catch (SqlException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }
}
