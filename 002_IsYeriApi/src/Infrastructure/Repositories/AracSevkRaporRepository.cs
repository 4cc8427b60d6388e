using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.AracSevkRaporu;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Araç sevk raporu: izinli plakaların (<see cref="AllowedAracPlakalari"/>) taşıdığı satış
/// irsaliyeleri. Plaka e-İrsaliye detayındaki taşıyıcı araç plakasından, boşluk ve yazım farkına
/// bakmadan (LIKE deseni) eşlenir. Maliyet satırın maliyet logundan (anlık TL), yoksa stok kartının
/// kilitli USD maliyeti × güncel kurdan okunur; kâr yalnız istenirse hesaplanır.
/// </summary>
public class AracSevkRaporRepository : IAracSevkRaporRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    public AracSevkRaporRepository(SqlConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    /// <summary>Plakaya ait canlı satış irsaliyesi satırları (alias sth), tarih aralığında.</summary>
    private const string SatirKaynagi = """
        DECLARE @guncelKur decimal(18,6) = (SELECT TOP 1 usd_satis FROM dbo.TCMB_DOVIZ_KURU ORDER BY tarih DESC);
        WITH irs AS (
            SELECT DISTINCT e.eir_evrakno_seri AS seri, e.eir_evrakno_sira AS sira
              FROM dbo.E_IRSALIYE_DETAYLARI e
             WHERE e.eir_iptal = 0 AND e.eir_evrak_tip = 1 AND e.eir_tasiyici_arac_plaka LIKE @desen)
        """;

    private const string SatirFiltresi = """
          FROM dbo.STOK_HAREKETLERI sth
          INNER JOIN irs ON irs.seri = sth.sth_evrakno_seri AND irs.sira = sth.sth_evrakno_sira
          LEFT JOIN dbo.CARI_HESAPLAR c ON c.cari_kod = sth.sth_cari_kodu
          LEFT JOIN dbo.SORUMLULUK_MERKEZLERI som ON som.som_kod = sth.sth_cari_srm_merkezi AND som.som_iptal = 0
          LEFT JOIN dbo.STOK_MALIYET_HAREKET_LOG lg ON lg.sth_guid = sth.sth_Guid
          LEFT JOIN dbo.STOK_DOLAR_MALIYET dm ON dm.stok_kodu = sth.sth_stok_kod
         WHERE sth.sth_iptal = 0 AND sth.sth_evraktip = 1 AND sth.sth_tip = 1
           AND ISNULL(sth.sth_normal_iade, 0) = 0
           AND sth.sth_tarih >= @bas AND sth.sth_tarih < DATEADD(day, 1, @bit)
        """;

    private const string NetIfade = """
        sth.sth_tutar - ISNULL(sth.sth_iskonto1, 0) - ISNULL(sth.sth_iskonto2, 0) - ISNULL(sth.sth_iskonto3, 0)
                      - ISNULL(sth.sth_iskonto4, 0) - ISNULL(sth.sth_iskonto5, 0) - ISNULL(sth.sth_iskonto6, 0)
        """;

    private const string Toplamlar = $"""
               COUNT(DISTINCT CONCAT(sth.sth_evrakno_seri, N'|', sth.sth_evrakno_sira)) AS irsaliye,
               COUNT(DISTINCT CAST(sth.sth_tarih AS date)) AS gun,
               COUNT(*) AS satir,
               ISNULL(SUM({NetIfade}), 0) AS net,
               ISNULL(SUM(ISNULL(sth.sth_vergi, 0)), 0) AS kdv,
               ISNULL(SUM(sth.sth_miktar), 0) AS miktar,
               ISNULL(SUM(sth.sth_miktar * ISNULL(NULLIF(lg.tl_maliyeti_aninda, 0),
                   CASE WHEN dm.dolar_maliyeti > 0 AND @guncelKur > 0 THEN dm.dolar_maliyeti * @guncelKur ELSE 0 END)), 0) AS maliyet
        """;

    /// <summary>
    /// One query per allowed plate on one shared connection. Unlike the report queries, this one
    /// has no upper date bound and does not exclude returns.
    /// </summary>
    public async Task<IReadOnlyList<PlakaListDto>> GetPlakalarAsync(DateTime baslangic)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        var sonuc = new List<PlakaListDto>();
        foreach (var plaka in AllowedAracPlakalari.All)
        {
            await using var cmd = new SqlCommand("""
                SELECT MAX(sth.sth_tarih)
                  FROM dbo.STOK_HAREKETLERI sth
                 WHERE sth.sth_iptal = 0 AND sth.sth_evraktip = 1 AND sth.sth_tip = 1 AND sth.sth_tarih >= @bas
                   AND EXISTS (SELECT 1 FROM dbo.E_IRSALIYE_DETAYLARI e
                                WHERE e.eir_evrakno_seri = sth.sth_evrakno_seri AND e.eir_evrakno_sira = sth.sth_evrakno_sira
                                  AND e.eir_iptal = 0 AND e.eir_evrak_tip = 1 AND e.eir_tasiyici_arac_plaka LIKE @desen)
                """, conn) { CommandTimeout = 60 };
            cmd.Parameters.AddWithValue("@bas", baslangic.Date);
            cmd.Parameters.AddWithValue("@desen", plaka.LikePattern);
            var son = await cmd.ExecuteScalarAsync();
            // MAX over no rows comes back as DBNull, which the type test maps to null.
            sonuc.Add(new PlakaListDto { Plaka = plaka.Normal, SonKullanim = son is DateTime t ? t : null });
        }
        // Most recently used first; plates with no delivery in the window come last.
        return sonuc.OrderByDescending(p => p.SonKullanim ?? DateTime.MinValue).ToList();
    }

    public async Task<IReadOnlyList<AracRaporSatirDto>> GetAracRaporAsync(string plaka, DateTime baslangic, DateTime bitis,
        string granularite, bool karDahil)
    {
        // Only plates on the allow list are queried, and the LIKE pattern always comes from the
        // list entry, never from the caller's text; an unknown plate yields an empty list.
        if (AllowedAracPlakalari.Bul(plaka) is not { } arac) return [];
        // Any value other than "gun" gives monthly rows.
        var gunluk = granularite == "gun";
        // grup is spliced into the SQL but only from these two literals. The same list drives
        // GROUP BY and ORDER BY, so rows come out in date order; in monthly mode gun_tarih is
        // NULL.
        var grup = gunluk ? "YEAR(sth.sth_tarih), MONTH(sth.sth_tarih), CAST(sth.sth_tarih AS date)"
                          : "YEAR(sth.sth_tarih), MONTH(sth.sth_tarih)";
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        await using var cmd = new SqlCommand($"""
            {SatirKaynagi}
            SELECT YEAR(sth.sth_tarih) AS yil, MONTH(sth.sth_tarih) AS ay,
                   {(gunluk ? "CAST(sth.sth_tarih AS date)" : "CAST(NULL AS date)")} AS gun_tarih,
            {Toplamlar}
            {SatirFiltresi}
             GROUP BY {grup}
             ORDER BY {grup}
            """, conn) { CommandTimeout = 120 };
        Parametreler(cmd, arac, baslangic, bitis);
        var sonuc = new List<AracRaporSatirDto>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var (net, kdv, maliyet, kar, karYuzde) = Tutarlar(r, karDahil);
            // GenelToplam adds the already rounded net and KDV, so it matches the shown figures
            // exactly.
            sonuc.Add(new AracRaporSatirDto
            {
                Yil = r.GetInt32OrZero("yil"),
                Ay = r.GetInt32OrZero("ay"),
                Gun = r.GetDateTimeOrNull("gun_tarih"),
                IrsaliyeSayisi = r.GetInt32OrZero("irsaliye"),
                GunSayisi = r.GetInt32OrZero("gun"),
                SatirSayisi = r.GetInt32OrZero("satir"),
                NetTutar = net,
                Kdv = kdv,
                GenelToplam = net + kdv,
                ToplamMiktar = r.GetDecimalOrZero("miktar"),
                Maliyet = maliyet,
                Kar = kar,
                KarYuzde = karYuzde,
            });
        }
        return sonuc;
    }

    public async Task<IReadOnlyList<FiloOzetDto>> GetFiloRaporAsync(DateTime baslangic, DateTime bitis, bool karDahil)
    {
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        var sonuc = new List<FiloOzetDto>();
        foreach (var arac in AllowedAracPlakalari.All)
        {
            await using var cmd = new SqlCommand($"""
                {SatirKaynagi}
                SELECT {Toplamlar}
                {SatirFiltresi}
                """, conn) { CommandTimeout = 120 };
            Parametreler(cmd, arac, baslangic, bitis);
            await using var r = await cmd.ExecuteReaderAsync();
            // An aggregate with no GROUP BY always returns one row, so the satir count, not
            // ReadAsync, is what drops plates with no lines in the window.
            if (!await r.ReadAsync() || r.GetInt32OrZero("satir") == 0) continue;
            var (net, kdv, maliyet, kar, karYuzde) = Tutarlar(r, karDahil);
            sonuc.Add(new FiloOzetDto
            {
                Plaka = arac.Normal,
                IrsaliyeSayisi = r.GetInt32OrZero("irsaliye"),
                SatirSayisi = r.GetInt32OrZero("satir"),
                NetTutar = net,
                GenelToplam = net + kdv,
                ToplamMiktar = r.GetDecimalOrZero("miktar"),
                Maliyet = maliyet,
                Kar = kar,
                KarYuzde = karYuzde,
            });
        }
        // Fleet rows are ordered by gross total, largest first.
        return sonuc.OrderByDescending(f => f.GenelToplam).ToList();
    }

    public async Task<IReadOnlyList<AracIrsaliyeDto>> GetIrsaliyelerAsync(string plaka, DateTime baslangic, DateTime bitis, bool karDahil)
    {
        if (AllowedAracPlakalari.Bul(plaka) is not { } arac) return [];
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync();
        await using var cmd = new SqlCommand($"""
            {SatirKaynagi}
            SELECT sth.sth_evrakno_seri AS seri, sth.sth_evrakno_sira AS sira, MIN(sth.sth_tarih) AS tarih,
                   MIN(sth.sth_belge_no) AS belge_no, MIN(sth.sth_cari_kodu) AS cari_kod, MIN(c.cari_unvan1) AS cari_unvan,
                   MIN(sth.sth_cari_srm_merkezi) AS srmrk_kodu, MIN(som.som_isim) AS srmrk_isim,
                   MIN(sth.sth_plasiyer_kodu) AS plasiyer,
            {Toplamlar}
            {SatirFiltresi}
             GROUP BY sth.sth_evrakno_seri, sth.sth_evrakno_sira
             ORDER BY MIN(sth.sth_tarih) DESC, sth.sth_evrakno_sira DESC
            """, conn) { CommandTimeout = 120 };
        Parametreler(cmd, arac, baslangic, bitis);
        var sonuc = new List<AracIrsaliyeDto>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var (net, kdv, maliyet, kar, karYuzde) = Tutarlar(r, karDahil);
            sonuc.Add(new AracIrsaliyeDto
            {
                Seri = r.GetStringOrNull("seri")?.Trim(),
                Sira = r.GetInt32OrZero("sira"),
                Tarih = r.GetDateTimeOrNull("tarih"),
                BelgeNo = r.GetStringOrNull("belge_no")?.Trim(),
                CariKodu = r.GetStringOrNull("cari_kod")?.Trim(),
                CariUnvan = r.GetStringOrNull("cari_unvan")?.Trim(),
                SrmrkKodu = r.GetStringOrNull("srmrk_kodu")?.Trim(),
                SrmrkIsim = r.GetStringOrNull("srmrk_isim")?.Trim(),
                Plasiyer = r.GetStringOrNull("plasiyer")?.Trim(),
                SatirSayisi = r.GetInt32OrZero("satir"),
                NetTutar = net,
                GenelToplam = net + kdv,
                ToplamMiktar = r.GetDecimalOrZero("miktar"),
                Maliyet = maliyet,
                Kar = kar,
                KarYuzde = karYuzde,
            });
        }
        return sonuc;
    }

    /// <summary>
    /// Checks only the e-waybill detail for this plate, with no date window; seri is trimmed before
    /// comparing.
    /// </summary>
    public async Task<bool> IrsaliyePlakayaAitMiAsync(string plaka, string seri, int sira, CancellationToken ct = default)
    {
        if (AllowedAracPlakalari.Bul(plaka) is not { } arac) return false;
        await using var conn = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var cmd = new SqlCommand("""
            SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.E_IRSALIYE_DETAYLARI e
                                      WHERE e.eir_evrakno_seri = @seri AND e.eir_evrakno_sira = @sira
                                        AND e.eir_iptal = 0 AND e.eir_evrak_tip = 1
                                        AND e.eir_tasiyici_arac_plaka LIKE @desen) THEN 1 ELSE 0 END
            """, conn) { CommandTimeout = 30 };
        cmd.Parameters.AddWithValue("@seri", seri.Trim());
        cmd.Parameters.AddWithValue("@sira", sira);
        cmd.Parameters.AddWithValue("@desen", arac.LikePattern);
        // The CASE over EXISTS always yields one row, so the scalar is never null here.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) == 1;
    }

    /// <summary>
    /// Dates lose their time part; the parameter names must match those used in SatirKaynagi and
    /// SatirFiltresi.
    /// </summary>
    private static void Parametreler(SqlCommand cmd, AllowedAracPlakalari.Item arac, DateTime baslangic, DateTime bitis)
    {
        cmd.Parameters.AddWithValue("@desen", arac.LikePattern);
        cmd.Parameters.AddWithValue("@bas", baslangic.Date);
        cmd.Parameters.AddWithValue("@bit", bitis.Date);
    }

    /// <summary>
    /// Net, KDV ve (istenirse) maliyet/kâr. Maliyeti bilinmeyen (0) dönemde kâr verilmez; kâr yüzdesi
    /// net satışa göredir.
    /// </summary>
    internal static (decimal Net, decimal Kdv, decimal? Maliyet, decimal? Kar, decimal? KarYuzde) Tutarlar(
        decimal net, decimal kdv, decimal maliyet, bool karDahil)
    {
        // Net and KDV are rounded to 2 places, halves away from zero, whether or not profit is
        // wanted. Example: net 1000, cost 750.456 → cost 750.46, profit 249.54, percent 24.95. The
        // percent is null when net is 0, so there is no division by zero.
        net = Math.Round(net, 2, MidpointRounding.AwayFromZero);
        kdv = Math.Round(kdv, 2, MidpointRounding.AwayFromZero);
        if (!karDahil || maliyet <= 0) return (net, kdv, null, null, null);
        var m = Math.Round(maliyet, 2, MidpointRounding.AwayFromZero);
        var kar = net - m;
        return (net, kdv, m, kar, net != 0 ? Math.Round(kar / net * 100m, 2, MidpointRounding.AwayFromZero) : null);
    }

    private static (decimal, decimal, decimal?, decimal?, decimal?) Tutarlar(SqlDataReader r, bool karDahil)
        => Tutarlar(r.GetDecimalOrZero("net"), r.GetDecimalOrZero("kdv"), r.GetDecimalOrZero("maliyet"), karDahil);
}
