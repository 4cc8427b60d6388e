using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>Belge çözümü, fiyatlama detayı ve günlük kağıtların toplu bakiye okumaları.</summary>
public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    /// <summary>e-Belge hareketine yazılan program sürümü (fiş yazımıyla aynı).</summary>
    private const string EBelgeSurumEtiketi = FaturaFisRepository.MikroSurumu;

    /// <summary>e-Belge hareketine yazılan satış faturası menü numarası (fiş yazımıyla aynı).</summary>
    private const string EBelgeSatisFaturasiMenuNo = FaturaFisRepository.MikroMenuNo;

    /// <summary>
    /// Mikro'nun değişen kayıt alanları logu (firma log parametreleriyle açılır). Tablo yoksa log
    /// kapalı sayılır ve kalemin düzenleyeni satır damgasından okunur.
    /// </summary>
    private const string MikroAlanLogTablosu = "dbo.DEGISEN_KAYIT_ALANLARI";

    /// <summary>
    /// Birim TL maliyet: satırın maliyet logundaki anlık TL maliyeti; log yoksa stok kartının kilitli
    /// USD maliyeti × güncel kur (@guncelKur); ikisi de yoksa 0. Alias'lar: lg (log), dm (kilit).
    /// </summary>
    private static string BirimMaliyetSql => """
        ISNULL(NULLIF(lg.tl_maliyeti_aninda, 0),
               CASE WHEN dm.dolar_maliyeti > 0 AND @guncelKur > 0
                    THEN CAST(dm.dolar_maliyeti * @guncelKur AS decimal(18,4)) ELSE 0 END)
        """;

    /// <summary>
    /// Onaylanan faturanın henüz gönderilmemiş e-Fatura kaydına onaylayan ve onay anı yazılır
    /// (@fat, @mu, @simdi).
    /// </summary>
    private static string EfaturaOnaySql => """
        UPDATE efi
           SET efi.efi_OnaylayanKulNo = @mu, efi.efi_onaylama_tarihi = @simdi,
               efi.efi_lastup_user = @mu, efi.efi_lastup_date = @simdi
          FROM dbo.E_FATURA_ISLEMLERI efi
          INNER JOIN dbo.CARI_HESAP_HAREKETLERI cha ON cha.cha_uuid = efi.efi_uuid
         WHERE cha.cha_Guid = @fat
           AND efi.efi_iptal = 0
           AND ISNULL(efi.efi_gonderildi_fl, 0) = 0;
        """;

    /// <summary>
    /// Belgeden önceki bakiye (TL; borç − alacak): carinin (GR belgesinde cari + sorumluluk
    /// merkezinin) tüm canlı hareketleri, bu belgenin bacakları hariç. GR olmayan belgede
    /// faturalanmamış satış irsaliyeleri eklenir, satış iadesi irsaliyeleri düşülür.
    /// </summary>
    private static string OncekiBakiyeSql(bool grBelge, bool stoksuz) => $@"
        SELECT ISNULL(SUM(CASE WHEN h.cha_tip = 0 THEN h.cha_meblag * h.cha_d_kur
                               WHEN h.cha_tip = 1 THEN -h.cha_meblag * h.cha_d_kur ELSE 0 END), 0)
               {(grBelge ? "" : $@"+ (SELECT ISNULL(SUM({BekleyenIadeSql.NetTutar("bs")}), 0)
                    FROM dbo.STOK_HAREKETLERI bs
                   WHERE {BekleyenSatisKosul("bs")} AND bs.sth_cari_kodu = @cariAnahtar)
               - (SELECT ISNULL(SUM({BekleyenIadeSql.NetTutar("bi")}), 0)
                    FROM dbo.STOK_HAREKETLERI bi
                   WHERE {BekleyenIadeSql.Kosul("bi")} AND bi.sth_cari_kodu = @cariAnahtar)")}
          FROM dbo.CARI_HESAP_HAREKETLERI h
         WHERE h.cha_iptal = 0 AND h.cha_kod = @cariAnahtar
           {(grBelge ? "AND ISNULL(LTRIM(RTRIM(h.cha_srmrkkodu)), N'') = @srmrkAnahtar" : "")}
           AND h.cha_Guid NOT IN {(stoksuz ? StoksuzBacakSetSql : FaturaBacakSetSql)}";

    /// <summary>Faturalanmamış satış irsaliyesi satırı (alias a).</summary>
    private static string BekleyenSatisKosul(string a) =>
        $"{a}.sth_iptal = 0 AND {a}.sth_evraktip = 1 AND {a}.sth_tip = 1 AND {a}.sth_fat_uid = '{Guid.Empty}'";

    /// <summary>
    /// Belgeyi seri + sıra + cari + gün ile çözer (başlık satırı, evrak tipi 63). stoksuzDahil ise
    /// masraf/hizmet faturaları da çözülür. Bulunamazsa null.
    /// </summary>
    private static async Task<Belge?> BelgeCozAsync(SqlConnection conn, string? seri, int sira, string? cariKod,
        DateTime tarih, bool stoksuzDahil)
    {
        var s = (seri ?? "").Trim();
        var c = (cariKod ?? "").Trim();
        if (s.Length == 0 || c.Length == 0) return null;
        await using var cmd = new SqlCommand($@"
            SELECT TOP 1 cha.cha_Guid AS fat, cha.cha_evrakno_seri AS seri, cha.cha_evrakno_sira AS sira,
                   cha.cha_kod AS cari, CAST(cha.cha_tarihi AS date) AS tarih,
                   CASE WHEN ISNULL(cha.cha_MikroSpecial1, N'') = N'EFR' THEN 1 ELSE 0 END AS efr,
                   ISNULL(LTRIM(RTRIM(cha.cha_srmrkkodu)), N'') AS srmrk
              FROM dbo.CARI_HESAP_HAREKETLERI cha
             WHERE {(stoksuzDahil ? FaturaBaslikArsiv : FaturaBaslikBase)}
               AND cha.cha_evrakno_seri = @seri AND cha.cha_evrakno_sira = @sira AND cha.cha_kod = @cari
               AND cha.cha_tarihi >= @tarih AND cha.cha_tarihi < DATEADD(day, 1, @tarih)
             ORDER BY cha.cha_cinsi", conn) { CommandTimeout = 60 };
        cmd.Parameters.Add("@seri", SqlDbType.NVarChar, 20).Value = s;
        cmd.Parameters.Add("@sira", SqlDbType.Int).Value = sira;
        cmd.Parameters.Add("@cari", SqlDbType.NVarChar, 25).Value = c;
        cmd.Parameters.Add("@tarih", SqlDbType.DateTime).Value = tarih.Date;
        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        return new Belge((Guid)r["fat"], r["seri"]?.ToString()?.Trim() ?? s, r.GetInt32OrZero("sira"),
            r["cari"]?.ToString()?.Trim() ?? c, Convert.ToDateTime(r["tarih"]), r.GetInt32OrZero("efr") == 1,
            r["srmrk"]?.ToString() ?? "");
    }

    public async Task<FiyatlamaDetayDto?> GetDetayAsync(string seri, int sira, string? cariKod, DateTime tarih,
        bool tamErisim, string? temsilciKodlari)
    {
        await using var conn = await _factory.CreateOpenConnectionAsync();
        var belge = await BelgeCozAsync(conn, seri, sira, cariKod, tarih.Date, true);
        if (belge is null) return null;
        var baslik = await BaslikOkuAsync(conn, belge);
        if (baslik is null) return null;
        ScopeKontrol(tamErisim, temsilciKodlari, baslik.Plasiyer ?? string.Empty);

        List<FiyatlamaSatirDto> satirlar;
        if (baslik.Stoksuz)
            satirlar = await MasraflariGetirAsync(conn, belge);
        else
        {
            var mikro = await SatirlariOkuAsync(conn, belge);
            var alanLogu = await MikroAlanLoguAsync(conn, mikro.Select(m => m.SthGuid).ToList(), _logger);
            satirlar = mikro.Select(m =>
            {
                var kdvYuzde = KdvPointerHelper.OranYuzde(m.Vpntr);
                var (i1, i2, i3) = Isk123Yuzde(m.BFiyat, m.Miktar, m.IskTutar);
                var (_, _, net, kdv) = SatirHesapla(m.BFiyat, m.Miktar, new[] { i1, i2, i3 }, kdvYuzde);
                return new FiyatlamaSatirDto
                {
                    SthGuid = m.SthGuid.ToString(),
                    SatirNo = m.SatirNo,
                    StokKodu = m.Stok,
                    StokIsim = m.StokIsim ?? m.Stok,
                    BirimAdi = m.BirimAdi,
                    Miktar = m.Miktar,
                    BirimFiyat = m.BFiyat,
                    Isk1Yuzde = i1,
                    Isk2Yuzde = i2,
                    Isk3Yuzde = i3,
                    KdvOrani = kdvYuzde,
                    NetTutar = R2(net),
                    KdvTutar = R2(kdv),
                    SatirToplam = R2(net + kdv),
                    BirimMaliyet = m.BirimMaliyet,
                    Kilitli = m.Kilitli,
                    Siparisten = m.Siparisten,
                    TeklifSeri = m.TeklifSeri,
                    TeklifSira = m.TeklifSira,
                    MikroDegistirenAdi = alanLogu.GetValueOrDefault(m.SthGuid)
                        ?? (MikroDamgasiAppinMi(m.MikroLastupT, baslik.GonderimT) ? null : m.MikroLastupAdi),
                };
            }).ToList();
        }

        var kagit = await KagitOkuAsync(belge, conn, baslik.SrmrkKodu ?? string.Empty, baslik.Stoksuz);
        var iz = await DegisenKimOkuAsync(conn, belge);
        return new FiyatlamaDetayDto
        {
            Baslik = baslik,
            CariNot = await CariNotOkuAsync(conn, belge.Cari),
            Kagit = kagit,
            Satirlar = satirlar,
            SatirIziVar = iz.KayitVar,
            SatirDamgasiOkundu = !baslik.Stoksuz,
        };
    }

    /// <summary>
    /// Kalemi Mikro'da en son değiştiren kullanıcı (fiyat, miktar, iskonto alanları), Mikro'nun alan
    /// logundan. Log kapalıysa ya da okunamazsa boş döner; çağıran satır damgasına düşer.
    /// </summary>
    private static async Task<Dictionary<Guid, string>> MikroAlanLoguAsync(SqlConnection conn, List<Guid> sthGuidleri,
        ILogger logger)
    {
        var sonuc = new Dictionary<Guid, string>();
        if (sthGuidleri.Count == 0) return sonuc;
        var alanlar = string.Join(", ", MikroLogAlanlari.Select((_, i) => "@la" + i));
        try
        {
            foreach (var parca in Parcala(sthGuidleri.Distinct().ToList()))
            {
                var adlar = parca.Select((_, i) => "@lg" + i).ToList();
                await using var cmd = new SqlCommand($@"
                    IF OBJECT_ID(N'{MikroAlanLogTablosu}', N'U') IS NOT NULL
                        SELECT l.dka_record_uid AS sth, kv.KULLANICI_UZUN_ADI AS ad
                          FROM {MikroAlanLogTablosu} l
                          LEFT JOIN dbo.KULLANICILAR_VIEW kv ON kv.KULLANICI_NO = l.dka_kullanici_no
                         WHERE l.dka_record_uid IN ({string.Join(", ", adlar)})
                           AND l.dka_alan_adi IN ({alanlar})
                         ORDER BY l.dka_record_uid, l.dka_tarih ASC", conn) { CommandTimeout = AppDamgaToleransSn };
                for (int i = 0; i < parca.Count; i++)
                    cmd.Parameters.Add("@lg" + i, SqlDbType.UniqueIdentifier).Value = parca[i];
                for (int i = 0; i < MikroLogAlanlari.Length; i++)
                    cmd.Parameters.Add("@la" + i, SqlDbType.NVarChar, 50).Value = MikroLogAlanlari[i];
                await using var r = await cmd.ExecuteReaderAsync();
                // Rows come oldest first, so the last write per line wins.
                while (await r.ReadAsync())
                    if (r["sth"] is Guid g && r["ad"]?.ToString()?.Trim() is { Length: > 0 } ad)
                        sonuc[g] = ad;
            }
        }
        catch (SqlException ex)
        {
            logger.LogWarning(ex, "Mikro alan logu okunamadı; kalem düzenleyeni satır damgasından gösterilecek.");
            sonuc.Clear();
        }
        return sonuc;
    }

    /// <summary>
    /// Carilerin bekleyen bakiye eki (TL): faturalanmamış satış irsaliyeleri − faturalanmamış satış
    /// iadesi irsaliyeleri, kırpılmış cari kodu başına.
    /// </summary>
    private static async Task<Dictionary<string, decimal>> BekleyenBakiyeEkiToplu(SqlConnection conn, List<string> cariKodlari)
    {
        var map = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var chunk in Parcala(cariKodlari))
        {
            var (inSql, inParams) = InListe("be", chunk);
            await using var cmd = new SqlCommand($@"
                SELECT LTRIM(RTRIM(s.sth_cari_kodu)) AS cari,
                       SUM(CASE WHEN {BekleyenSatisKosul("s")} THEN {BekleyenIadeSql.NetTutar("s")}
                                WHEN {BekleyenIadeSql.Kosul("s")} THEN -{BekleyenIadeSql.NetTutar("s")}
                                ELSE 0 END) AS ek
                  FROM dbo.STOK_HAREKETLERI s
                 WHERE s.sth_iptal = 0 AND s.sth_fat_uid = '{Guid.Empty}' AND s.sth_cari_kodu IN ({inSql})
                 GROUP BY LTRIM(RTRIM(s.sth_cari_kodu))", conn) { CommandTimeout = AppDamgaToleransSn };
            foreach (var (n, v) in inParams)
                cmd.Parameters.AddWithValue(n, v);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                if (r["cari"]?.ToString() is { Length: > 0 } cari)
                    map[cari] = map.GetValueOrDefault(cari) + r.GetDecimalOrZero("ek");
        }
        return map;
    }

    /// <summary>
    /// Toplu okumadan önceki bakiye: bakiye − belgenin kendi etkisi; GR olmayan belgede bekleyen
    /// irsaliye eki eklenir (tekil kağıttaki OncekiBakiyeSql ile aynı kural).
    /// </summary>
    internal static decimal TopluOncekiBakiye(decimal bakiye, decimal belgeEtkisi, decimal bekleyenEk,
        string? cariKod, string? srmrkKodu)
        => bakiye - belgeEtkisi + (MusteriGrCiftleri.GrBelgeMi(cariKod, srmrkKodu) ? 0m : bekleyenEk);

    /// <summary>Satıra, fiyatının eşleştiği (ve fiyat değiştiyse eski) fiyat listesi adını yazar.</summary>
    private static GunlukFiyatDegisimSatirDto SatiraListeUygula(GunlukFiyatDegisimSatirDto s,
        IReadOnlyDictionary<string, List<FiyatListeEslestirici.Kayit>> listeMap)
    {
        var (yeni, eski) = ListeAdlari(listeMap.GetValueOrDefault(s.StokKod ?? "") ?? [],
            s.YeniBirimFiyat, s.OrijBirimFiyat, FiyatDegistiMi(s.OrijBirimFiyat, s.YeniBirimFiyat));
        return s with { FiyatListeAdi = yeni, EskiFiyatListeAdi = eski };
    }
}
