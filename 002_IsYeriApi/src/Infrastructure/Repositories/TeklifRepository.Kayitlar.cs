/*
 * Declares private record shapes that TeklifRepository uses for existing rows, computed rows and
 * order headers, along with small decimal and string helpers.
 */
using IsYeriApi.Application.Interfaces;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class TeklifRepository : ITeklifRepository
{
    private sealed record MevcutSatir(int SatirNo, string Stok, decimal BFiyat, decimal Miktar, decimal IskToplam, bool Onayli, bool Kapali, decimal Teslim);

    private sealed record HesaplananSatir(int Index, string Stok, decimal BirimFiyat, decimal Miktar, decimal Tutar, decimal[] Iskonto, decimal Vergi, int VergiPntr, string Aciklama);

    private sealed record SiparisBaslik(int Sira, DateTime Simdi, DateTime Gun, string Satici, int FiyatListeNo, int OdemePlanNo);
}

// ── Extension helpers ─────────────────────────────────────────────────────────
internal static class TeklifRepoExt
{
    /// <summary>
    /// Clamps negatives to zero: -3.5 becomes 0, while 2 stays 2.
    /// </summary>
    public static decimal coerceNonNeg(this decimal v) => v < 0m ? 0m : v;
    /// <summary>
    /// Shorter strings are returned as they are; longer ones are cut to their first 25 characters.
    /// </summary>
    public static string Ilk25(this string s) => s.Length > 25 ? s[..25] : s;
    public static string Ilk50(this string s) => s.Length > 50 ? s[..50] : s;
}
