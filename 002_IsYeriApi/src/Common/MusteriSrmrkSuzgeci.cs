using System;

namespace IsYeriApi.Common;

/// <summary>
/// Müşteri sorgularında GR carilerinin satırlarını kullanıcının izinli
/// (cari, sorumluluk merkezi) çiftlerine indiren SQL parçaları.
///
/// İzinli küme iki kanalın birleşimidir:
///   (1) KULLANICI ALANI: <c>APP_KULLANICILAR.cari_kod + srmrk_kodu</c>.
///   (2) TABLO: <c>APP_KULLANICI_GR_MERKEZLERI(kullanici_id, cari_kod, srmrk_kodu)</c>.
/// Her iki kanal da yalnız aktif, rolü 'musteri' olan kullanıcı için okunur.
/// </summary>
public static class MusteriSrmrkSuzgeci
{
    /// <summary>GR kova carisinin kod öneki.</summary>
    internal const string GrKokKodu = "120.20.0001";

    /// <summary>Kullanıcının izinli (cari_kod, srmrk_kodu) çiftleri; <c>@kullaniciId</c> bekler.</summary>
    internal const string IzinliCiftler = @"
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
          AND LTRIM(RTRIM(ISNULL(g.srmrk_kodu, N''))) <> N''";

    /// <summary>Kullanıcının bağlı carisi GR kovasında mı?</summary>
    public const string BagliCariGrMi = @"
        EXISTS (SELECT 1 FROM dbo.APP_KULLANICILAR bgk
                 WHERE bgk.id = @kullaniciId AND bgk.aktif = 1 AND bgk.rol = N'musteri'
                   AND bgk.cari_kod LIKE '120.20.0001%')";

    /// <summary>
    /// Shared by every ParametreliSuzgec fragment. Binding NULL turns the filter off, and any other
    /// value must match the trimmed centre column exactly.
    /// </summary>
    public const string ParametreAdi = "@srmrkSuzgec";

    /// <summary>Hesabın o cari için izinli merkezi yok.</summary>
    public const string EslesmeyenSrmrk = "\u0001<izinsiz>";

    /// <summary>Hesabın o cari için birden çok izinli merkezi var; seçim gerekir.</summary>
    public const string CokluSrmrk = "\u0001<coklu>";

    /// <summary>
    /// The value bound here should be exactly CokluSrmrk, because SecimGerekli recognises only that
    /// text with an ordinal comparison. Any other marker would be taken as a real centre code.
    /// </summary>
    public const string CokluParametreAdi = "@coklu";
    /// <summary>
    /// SecilenIzinliMi trims this value on both sides before comparing it, so a selection padded
    /// with spaces still matches an allowed pair.
    /// </summary>
    public const string SecilenParametreAdi = "@secilenSrmrk";
    /// <summary>
    /// HesapSrmrkSecenSorgu returns this value when the user has the musteri role but no allowed
    /// centre for the account. It should carry EslesmeyenSrmrk so that "no permission" stays
    /// distinct from a NULL result, which means the user is not a customer.
    /// </summary>
    public const string EslesmeyenParametreAdi = "@eslesmeyen";

    /// <summary>Verilen cari için izinli ilk merkez (sıralı); yoksa NULL.</summary>
    public static string SrmrkIfadesi(string cariKolonu)
        => $@"
        (SELECT TOP 1 grc.srmrk_kodu
         FROM ({IzinliCiftler}) grc
         WHERE grc.cari_kod = {cariKolonu}
         ORDER BY grc.srmrk_kodu)";

    /// <summary>GR dışı cariler geçer; GR carileri yalnız izinli (cari, merkez) çiftiyle.</summary>
    public static string Suzgec(string cariKolonu, string srmrkKolonu)
        => $@"
        (
            {cariKolonu} NOT LIKE '{GrKokKodu}%'
         OR EXISTS (
                SELECT 1
                FROM ({IzinliCiftler}) grc
                WHERE grc.cari_kod = {cariKolonu}
                  AND LTRIM(RTRIM(ISNULL({srmrkKolonu}, N''))) = grc.srmrk_kodu
            )
        )";

    /// <summary>Çözülen merkez değeri istemciden seçim istenmesi gerektiğini mi söylüyor?</summary>
    public static bool SecimGerekli(string srmrk)
        => string.Equals(srmrk, CokluSrmrk, StringComparison.Ordinal);

    /// <summary>Parametre NULL ise süzmez, değilse merkez kolonunu parametreye eşitler.</summary>
    public static string ParametreliSuzgec(string srmrkKolonu)
        => $"({ParametreAdi} IS NULL OR LTRIM(RTRIM(ISNULL({srmrkKolonu}, N''))) = {ParametreAdi})";

    /// <summary>İzinli merkez varsa onu, yoksa cari unvanını verir.</summary>
    public static string UnvanIfadesi(string cariKolonu, string unvanKolonu)
        => $"ISNULL(CAST({SrmrkIfadesi(cariKolonu)} AS nvarchar(127)), {unvanKolonu})";

    /// <summary>İstemcinin seçtiği merkez bu cari için izinli mi (1/0)?</summary>
    public static readonly string SecilenIzinliMi = $@"
        SELECT CASE WHEN EXISTS (
                   SELECT 1
                   FROM ({IzinliCiftler}) grc
                   WHERE grc.cari_kod = @cariKod
                     AND grc.srmrk_kodu = LTRIM(RTRIM(@secilenSrmrk)))
               THEN 1 ELSE 0 END";

    /// <summary>
    /// Hesabın bu cari için merkezi: müşteri değilse NULL, birden çoksa <c>@coklu</c>,
    /// tekse o merkez, hiç yoksa <c>@eslesmeyen</c>.
    /// </summary>
    public static readonly string HesapSrmrkSecenSorgu = $@"
        SELECT CASE
                 WHEN NOT EXISTS (
                         SELECT 1 FROM dbo.APP_KULLANICILAR pk
                         WHERE pk.id = @kullaniciId AND pk.rol = N'musteri')
                      THEN NULL
                 WHEN (SELECT COUNT(*)
                       FROM ({IzinliCiftler}) grc
                       WHERE grc.cari_kod = @cariKod) > 1
                      THEN @coklu
                 ELSE ISNULL(
                        NULLIF((SELECT TOP 1 grc.srmrk_kodu
                                FROM ({IzinliCiftler}) grc
                                WHERE grc.cari_kod = @cariKod
                                ORDER BY grc.srmrk_kodu), N''),
                        @eslesmeyen)
               END";
}
