/*
 * Helpers for "GR" customer codes, identified by the fixed prefix `GrOnek`, plus a query listing a
 * user's customer-code and responsibility-centre pairs.
 */
namespace IsYeriApi.Common;


public static class MusteriGrCiftleri
{
    public const string GrOnek = "120.20.0001";

    /// <summary>
    /// Concatenates the caller's column expression into the SQL text; only the prefix is constant.
    /// </summary>
    public static string GrCarisiMi(string cariKolonu)
        => cariKolonu + $" LIKE '{GrOnek}%'";

    /// <summary>
    /// Leading and trailing whitespace is trimmed, and null becomes empty, so null returns false.
    /// </summary>
    public static bool GrKoduMu(string? cariKod)
        => (cariKod ?? string.Empty).Trim().StartsWith(GrOnek, StringComparison.Ordinal);

    /// <summary>Sorumluluk merkezi dolu ve cari kodu GR önekiyle başlıyorsa true.</summary>
    public static bool GrBelgeMi(string? cariKod, string? srmrkKodu)
        => !string.IsNullOrWhiteSpace(srmrkKodu) && GrKoduMu(cariKod);

    /// <summary>
    /// Combines the user's own pair with extra rows from `APP_KULLANICI_GR_MERKEZLERI`. Both
    /// branches require an active `musteri` user and a non-blank centre. UNION removes duplicate
    /// pairs.
    /// </summary>
    public const string SecenSorgu = """
        SELECT k.cari_kod, LTRIM(RTRIM(k.srmrk_kodu)) AS srmrk_kodu
        FROM dbo.APP_KULLANICILAR k
        WHERE k.id = @kullaniciId
          AND k.aktif = 1
          AND k.rol = N'musteri'
          AND k.cari_kod IS NOT NULL
          AND NULLIF(LTRIM(RTRIM(ISNULL(k.srmrk_kodu, N''))), N'') IS NOT NULL

        UNION

        SELECT g.cari_kod, LTRIM(RTRIM(g.srmrk_kodu)) AS srmrk_kodu
        FROM dbo.APP_KULLANICI_GR_MERKEZLERI g
        INNER JOIN dbo.APP_KULLANICILAR gk ON gk.id = g.kullanici_id
        WHERE g.kullanici_id = @kullaniciId
          AND gk.aktif = 1
          AND gk.rol = N'musteri'
          AND LTRIM(RTRIM(ISNULL(g.srmrk_kodu, N''))) <> N''
        """;
}
