/*
 * Turns the rows of invoice-line queries into FaturaSatirDto objects for a repository backed by
 * SQL Server. Stock lines go through MapFaturaSatir, which copies the stored totals and also works
 * out rounded display amounts. Non-stock current-account lines (expense, fixed-asset and
 * price-difference) come from the HizmetSatirSelectFrom query and go through MapHizmetSatir, whose
 * column set matches that query. Float columns become decimals in GurultusuzDecimal before
 * BelgeyeBasilan rounds them to two places. A SQL fragment marks an account movement as official
 * when a matching e-invoice record was sent or has a non-blank series/number.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Application.Options;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Fatura;
using IsYeriApi.Infrastructure.Data;
using Microsoft.Extensions.Options;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// Fatura Repository
/// </summary>
public partial class FaturaRepository : IFaturaRepository
{
    private readonly SqlConnectionFactory _connectionFactory;
    private readonly IOptions<SaticiOptions> _saticiOptions;

    /// <summary>
    /// Keeps the connection factory and the seller options in read-only fields, and checks neither
    /// of them for null here.
    /// </summary>
    public FaturaRepository(
        SqlConnectionFactory connectionFactory,
        IOptions<SaticiOptions> saticiOptions)
    {
        _connectionFactory = connectionFactory;
        _saticiOptions = saticiOptions;
    }

    // ── Tutarları belge biçiminde göstermek için ──
    // Ham float değer (616.2816999999999775) doğrudan basılmaz; 2 haneye (ToEven) yuvarlanır.
    // Dönüşüm double'ın KENDİ R metniyle parse edilerek yapılır — değer olduğu gibi
    // korunur; sonra yuvarlanır.
    private static decimal BelgeyeBasilan(object ham) => BelgeyeBasilan(GurultusuzDecimal(ham));
    /// <summary>
    /// Rounds to two decimals with banker's rounding: 2.345 becomes 2.34 and 2.355 becomes 2.36,
    /// because an exact tie goes to the even last digit, while other values round normally. The
    /// object overload ends here after GurultusuzDecimal, so both overloads follow the same rule.
    /// </summary>
    private static decimal BelgeyeBasilan(decimal deger) => Math.Round(deger, 2, MidpointRounding.ToEven);

    /// <summary>
    /// Stok sütunlarını (float) decimal'a, ham değeri koruyarak çevirir.
    /// Convert.ToDouble -> double.ToString("R") -> decimal.Parse. DBNull ise 0.
    /// </summary>
    private static decimal GurultusuzDecimal(object ham)
    {
        if (ham == DBNull.Value) return 0m;
        // The round-trip text can be in exponent form, for example 1E-05, which NumberStyles.Float
        // accepts and parses to 0.00001. Invariant culture keeps the dot as the separator whatever
        // the server locale is. Values outside decimal's range throw OverflowException, and NaN or
        // infinity throw FormatException.
        return decimal.Parse(Convert.ToDouble(ham).ToString("R", CultureInfo.InvariantCulture),
            NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Maps a stock-line row. It reads columns that the service-line query does not select, such as
    /// the six iskontoNTutar columns, masraf1–4, birim, vergiKodu and resimDamga. Rows from
    /// HizmetSatirSelectFrom must therefore not reach it, because the indexer throws on a column
    /// name that is absent.
    /// </summary>
    private static FaturaSatirDto MapFaturaSatir(SqlDataReader reader)
    {
        // Stored totals pass through unrounded, and only the Gosterim properties are rounded for
        // display. NetTutar keeps the netTutar column, while NetTutarGosterim is recomputed as
        // brut minus six discounts, so the two can differ. For example, brut 100.125 with iskonto1
        // 0.100 gives 100.025, which is shown as 100.02.
        var brutTutar = reader.GetDecimalOrZero("brutTutar");
        var iskonto = reader.GetDecimalOrZero("iskontoToplamTutar");
        var net = reader.GetDecimalOrZero("netTutar");
        var kdv = reader.GetDecimalOrZero("kdvTutar");
        var genel = reader.GetDecimalOrZero("genelTutar");

        // Text fields read through reader[...]?.ToString() become an empty string for a database
        // NULL, since DBNull.ToString() returns empty. Sira uses Convert.ToInt32 directly, which
        // throws InvalidCastException on DBNull, so the sira column has to be non-NULL.
        return new FaturaSatirDto
        {
            SatirGuid = reader.GetStringOrNull("satirGuid"),
            FaturaGuid = reader.GetStringOrNull("faturaGuid"),
            SiparisUid = reader.GetStringOrNull("siparisUid"),
            Seri = reader["seri"]?.ToString(),
            Sira = Convert.ToInt32(reader["sira"]),
            SatirNo = reader.GetInt32OrZero("satirNo"),
            EvrakTip = reader.GetInt32OrNull("evrakTip"),
            HareketCinsi = reader.GetInt32OrZero("hareketCinsi"),
            BelgeNo = reader["belgeNo"]?.ToString(),
            StokKodu = reader["stokKodu"]?.ToString(),
            Isim = reader["isim"]?.ToString(),
            Miktar = reader.GetDecimalOrZero("miktar"),
            Birim = reader["birim"]?.ToString(),
            BirimFiyat = reader.GetDecimalOrZero("birimFiyat"),
            BrutTutar = brutTutar,
            IskontoToplamTutar = iskonto,
            NetTutar = net,
            GenelTutar = genel,
            // Gösterim tutarları 2 haneye yuvarlanır.
            // net = brut - iskontolar.
            NetTutarGosterim = BelgeyeBasilan(
                GurultusuzDecimal(reader["brutTutar"])
                - GurultusuzDecimal(reader["iskonto1Tutar"])
                - GurultusuzDecimal(reader["iskonto2Tutar"])
                - GurultusuzDecimal(reader["iskonto3Tutar"])
                - GurultusuzDecimal(reader["iskonto4Tutar"])
                - GurultusuzDecimal(reader["iskonto5Tutar"])
                - GurultusuzDecimal(reader["iskonto6Tutar"])),
            BirimFiyatGosterim = BelgeyeBasilan(reader["birimFiyat"]),
            TevkifatTuru = reader.GetInt32OrZero("tevkifatTuru"),
            Iskonto1Tutar = reader.GetDecimalOrZero("iskonto1Tutar"),
            Iskonto2Tutar = reader.GetDecimalOrZero("iskonto2Tutar"),
            Iskonto3Tutar = reader.GetDecimalOrZero("iskonto3Tutar"),
            Iskonto4Tutar = reader.GetDecimalOrZero("iskonto4Tutar"),
            Iskonto5Tutar = reader.GetDecimalOrZero("iskonto5Tutar"),
            Iskonto6Tutar = reader.GetDecimalOrZero("iskonto6Tutar"),
            Iskonto1Oran = reader.GetDecimalOrZero("iskonto1Oran"),
            Iskonto2Oran = reader.GetDecimalOrZero("iskonto2Oran"),
            Iskonto3Oran = reader.GetDecimalOrZero("iskonto3Oran"),
            Iskonto4Oran = reader.GetDecimalOrZero("iskonto4Oran"),
            Masraf1 = reader.GetDecimalOrZero("masraf1"),
            Masraf2 = reader.GetDecimalOrZero("masraf2"),
            Masraf3 = reader.GetDecimalOrZero("masraf3"),
            Masraf4 = reader.GetDecimalOrZero("masraf4"),
            KdvOrani = reader.GetDecimalOrZero("kdvOrani"),
            KdvTutar = kdv,
            Tarih = reader["tarih"] != DBNull.Value ? Convert.ToDateTime(reader["tarih"]) : null,
            CariKodu = reader["cariKodu"]?.ToString(),
            GirisDepoNo = reader.GetInt32OrZero("girisDepoNo"),
            CikisDepoNo = reader.GetInt32OrZero("cikisDepoNo"),
            DovizCinsi = reader.GetInt32OrZero("dovizCinsi"),
            DovizKuru = reader.GetDecimalOrZero("dovizKuru"),
            PlasiyerKodu = reader["plasiyerKodu"]?.ToString(),
            Aciklama = reader["aciklama"]?.ToString(),
            VergiKodu = reader["vergiKodu"]?.ToString(),
            ResimDamga = reader.GetStringOrNull("resimDamga"),
        };
    }

    // ===================================================================
    // Masraf / Demirbaş / Fiyat Farkı (cha satırları) — stok OLMAYAN cari fatura kalemleri.
    //
    // Kapsam: cha_cinsi 8 (masraf), 14 (demirbaş), 15 (fiyat farkı); evrakTip 0=alış/63=satış.
    // Çoğu belgede böyle satır yoktur (0 satır); bu normaldir.
    //
    // Isim: MASRAF_HESAPLARI/DEMIRBASLAR'dan (LEFT JOIN); ikisinde de yoksa cha_aciklama.
    //
    // Brüt/Net = meblag - KDV; KDV = cha_kdv_toplam (NULL ise meblag - birimfiyat*miktar).
    // Stok satırı olan (fiyat farkı) belgelerin cha satırları hariç tutulur.
    // ===================================================================
    private const string HizmetSatirSelectFrom = @"
            SELECT
                CAST(cha.cha_Guid AS NVARCHAR(50)) AS satirGuid,
                CAST(cha.cha_Guid AS NVARCHAR(50)) AS faturaGuid,
                CASE WHEN cha.cha_sip_uid != CAST('00000000-0000-0000-0000-000000000000' AS uniqueidentifier)
                     THEN CAST(cha.cha_sip_uid AS NVARCHAR(50)) ELSE NULL END AS siparisUid,
                cha.cha_evrakno_seri        AS seri,
                cha.cha_evrakno_sira        AS sira,
                cha.cha_satir_no            AS satirNo,
                -- Android FaturaSatir.cariBorcMu rengi sth_evraktip kodlarına göredir (3/6=mal girişi=yeşil,
                -- diğer=borç=kırmızı). cha_evrak_tip 0(alış)→3, 63(satış)→4'e eşlenir ki masraf/demirbaş/
                -- fiyat-farkı satırları da stok faturalarıyla tutarlı renklensin (alış yeşil, satış kırmızı).
                CASE WHEN cha.cha_evrak_tip = 63 THEN 4 ELSE 3 END AS evrakTip,
                cha.cha_cinsi               AS hareketCinsi,
                cha.cha_belge_no            AS belgeNo,
                cha.cha_kasa_hizkod         AS stokKodu,
                COALESCE(mh.his_isim, d.dem_isim, cha.cha_aciklama) AS isim,
                cha.cha_miktari             AS miktar,
                cha.cha_birimfiyat          AS birimFiyat,
                -- KDV gerçek satır KDV'sinden (cha_kdv_toplam) okunur; net = meblag - KDV. Fiyat farkı
                -- (cinsi=15) gibi miktar/birimfiyat=0 satırlarda eski 'meblag - bf*miktar' tüm tutarı KDV
                -- sanıyordu. cha_kdv_toplam NULL ise eski formüle düşülür; masraf/demirbaşta ikisi eşittir.
                cha.cha_meblag - ISNULL(cha.cha_kdv_toplam, cha.cha_meblag - (cha.cha_birimfiyat * cha.cha_miktari)) AS brutTutar,
                cha.cha_meblag - ISNULL(cha.cha_kdv_toplam, cha.cha_meblag - (cha.cha_birimfiyat * cha.cha_miktari)) AS netTutar,
                ISNULL(cha.cha_kdv_toplam, cha.cha_meblag - (cha.cha_birimfiyat * cha.cha_miktari)) AS kdvTutar,
                cha.cha_meblag              AS genelTutar,
                CASE WHEN (cha.cha_meblag - ISNULL(cha.cha_kdv_toplam, cha.cha_meblag - (cha.cha_birimfiyat * cha.cha_miktari))) > 0
                     THEN ROUND(ISNULL(cha.cha_kdv_toplam, cha.cha_meblag - (cha.cha_birimfiyat * cha.cha_miktari))
                                / (cha.cha_meblag - ISNULL(cha.cha_kdv_toplam, cha.cha_meblag - (cha.cha_birimfiyat * cha.cha_miktari))) * 100, 0)
                     ELSE 0 END             AS kdvOrani,
                cha.cha_tarihi              AS tarih,
                cha.cha_kod                 AS cariKodu,
                cha.cha_d_cins              AS dovizCinsi,
                cha.cha_d_kur               AS dovizKuru,
                cha.cha_aciklama            AS aciklama
            FROM dbo.CARI_HESAP_HAREKETLERI cha
            LEFT JOIN dbo.MASRAF_HESAPLARI mh ON mh.his_kod = cha.cha_kasa_hizkod
            LEFT JOIN dbo.DEMIRBASLAR       d  ON d.dem_kod  = cha.cha_kasa_hizkod
            WHERE cha.cha_iptal = 0
              AND cha.cha_cinsi IN (8, 14, 15)
              AND cha.cha_evrak_tip IN (0, 63)
              -- Fiyat farkı (cinsi=15) faturasının STOK_HAREKETLERI satırları VARDIR (sth_cins=9,
              -- değer-only). O belgede cha satırı kalem değil, stok satırlarının TOPLAMIDIR; kalem
              -- diye eklenirse belge iki kez sayılır (isimsiz, 0 miktarlı hayalet satır). Masraf(8) ve
              -- demirbaş(14) hiç stok satırı üretmez, bu yüzden onlar etkilenmez.
              AND NOT EXISTS (
                    SELECT 1 FROM dbo.STOK_HAREKETLERI s
                    WHERE s.sth_fat_uid = cha.cha_Guid)";

    private const string TabloAlias = "sth";

    // GİB resmîleşme CASE'i — CARI_HESAP_HAREKETLERI.cha_uuid ↔ E_FATURA_ISLEMLERI.efi_uuid
    // köprüsüyle; gönderilmiş ya da GİB seri/sırası dolu ise resmî sayılır.
    private const string ResmilestiCaseSql = @"
            CASE WHEN EXISTS (
                SELECT 1 FROM dbo.E_FATURA_ISLEMLERI efi
                WHERE efi.efi_uuid = cha.cha_uuid
                  AND (efi.efi_gonderildi_fl = 1 OR LTRIM(RTRIM(efi.efi_gib_seri_sira)) <> '')
            ) THEN 1 ELSE 0 END";

    /// <summary>
    /// Maps a row of HizmetSatirSelectFrom. Columns that the query does not select are set to null
    /// or zero, or left unset, rather than read, so the indexer never looks up a name that is
    /// missing.
    /// </summary>
    private static FaturaSatirDto MapHizmetSatir(SqlDataReader reader)
    {
        // KDV, gross and rate arrive already computed by the query. With cha_meblag 118,
        // cha_kdv_toplam NULL, unit price 50 and quantity 2, kdvTutar is 118 - 100 = 18, brutTutar
        // is 100 and kdvOrani is ROUND(18 / 100 * 100, 0) = 18. A gross of zero or less gives a
        // rate of 0 instead of dividing.
        var brutTutar = reader.GetDecimalOrZero("brutTutar");
        var kdv = reader.GetDecimalOrZero("kdvTutar");
        var genel = reader.GetDecimalOrZero("genelTutar");

        // These lines carry no discounts, so NetTutar reuses brutTutar and IskontoToplamTutar is
        // 0; the query's netTutar column holds the same expression as brutTutar. No
        // display-rounded fields are filled here, unlike in the stock-line mapping.
        return new FaturaSatirDto
        {
            SatirGuid = reader.GetStringOrNull("satirGuid"),
            FaturaGuid = reader.GetStringOrNull("faturaGuid"),
            SiparisUid = reader.GetStringOrNull("siparisUid"),
            Seri = reader["seri"]?.ToString(),
            Sira = Convert.ToInt32(reader["sira"]),
            SatirNo = reader.GetInt32OrZero("satirNo"),
            EvrakTip = reader.GetInt32OrNull("evrakTip"),
            HareketCinsi = reader.GetInt32OrZero("hareketCinsi"),
            BelgeNo = reader["belgeNo"]?.ToString(),
            StokKodu = reader["stokKodu"]?.ToString(),
            Isim = reader["isim"]?.ToString(),
            Miktar = reader.GetDecimalOrZero("miktar"),
            Birim = null, // hizmet satırında birim yok
            BirimFiyat = reader.GetDecimalOrZero("birimFiyat"),
            BrutTutar = brutTutar,
            IskontoToplamTutar = 0m,
            NetTutar = brutTutar,
            GenelTutar = genel,
            // Hizmet: KDV SQL'de cha_kdv_toplam'dan gelir.
            KdvOrani = reader.GetDecimalOrZero("kdvOrani"),
            KdvTutar = kdv,
            Tarih = reader["tarih"] != DBNull.Value ? Convert.ToDateTime(reader["tarih"]) : null,
            CariKodu = reader["cariKodu"]?.ToString(),
            DovizCinsi = reader.GetInt32OrZero("dovizCinsi"),
            DovizKuru = reader.GetDecimalOrZero("dovizKuru"),
            Aciklama = reader["aciklama"]?.ToString(),
            ResimDamga = null,
        };
    }
}
