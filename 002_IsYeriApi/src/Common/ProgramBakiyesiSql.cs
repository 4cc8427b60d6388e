namespace IsYeriApi.Common;

/// <summary>
/// Program bakiyesinin cari hareket bakiyesine eklenen kısmı: faturası kesilmemiş satış
/// irsaliyeleri eklenir, fatura kesilmemiş satış iadeleri düşülür (cari listesindeki bakiyeyle aynı).
/// </summary>
public static class ProgramBakiyesiSql
{
    /// <summary>
    /// Starts with an operator, so it is appended right after a balance expression. The parameter
    /// name goes into the SQL text and must be a fixed parameter, never request data.
    /// </summary>
    public static string BekleyenBakiyeEkiSql(string cariParametre) => $@"
                   + (SELECT ISNULL(SUM({BekleyenIadeSql.NetTutar("pbi")}), 0)
                        FROM dbo.STOK_HAREKETLERI pbi
                       WHERE pbi.sth_cari_kodu = {cariParametre}
                         AND pbi.sth_iptal = 0
                         AND pbi.sth_evraktip = 1
                         AND pbi.sth_tip = 1
                         AND {BekleyenIadeSql.FaturalanmamisKosul("pbi")})
                   - (SELECT ISNULL(SUM({BekleyenIadeSql.NetTutar("pbr")}), 0)
                        FROM dbo.STOK_HAREKETLERI pbr
                       WHERE pbr.sth_cari_kodu = {cariParametre}
                         AND {BekleyenIadeSql.Kosul("pbr")})";
}
