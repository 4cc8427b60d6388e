/*
 * Reads the sales-document lines for one invoice from the Mikro STOK_HAREKETLERI table, along with
 * this application's staged price edits, the change log and the customer note, and prepares SQL
 * for writing staged prices back. SatirlariOkuAsync yields MikroSatir rows and StageOkuAsync
 * yields StageSatir rows, both keyed by the same sth Guid. MikroToplamHesapla and
 * MikroSatirSqlEkle join those two sets, skipping staged lines that have no Mikro row.
 * DegisenKimToplu builds per-invoice traces of who changed which line, and SatirDegisimleri
 * attaches them to price-change rows. Parcala, InListe and InListeGuid build numbered parameter
 * lists for IN clauses.
 */
using System.Data;
using System.Text;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    /// <summary>
    /// bacakSet is pasted into "IN {bacak}" as raw SQL text, so it must carry its own parentheses;
    /// when null, FaturaBacakSetSql is used. Rows come back sorted by document series, sequence and
    /// line number, and cancelled lines are excluded.
    /// </summary>
    private static async Task<List<MikroSatir>> SatirlariOkuAsync(SqlConnection conn, Belge belge, string? bacakSet = null)
    {
        var bacak = bacakSet ?? FaturaBacakSetSql;
        var list = new List<MikroSatir>();
        using var cmd = new SqlCommand($@"
            -- Maliyet YEDEĞİ için en yeni USD satış kuru (StokRepository / FabrikaSiparis ile aynı
            -- ifade: TL maliyet = STOK_DOLAR_MALIYET.dolar_maliyeti × güncel kur). Gerekçe aşağıda.
            DECLARE @guncelKur decimal(18,6) = (SELECT TOP 1 usd_satis FROM dbo.TCMB_DOVIZ_KURU ORDER BY tarih DESC);

            SELECT sth.sth_Guid AS sthGuid, sth.sth_satirno AS satirno, sth.sth_stok_kod AS stok,
                   sto.sto_isim AS stokIsim, sto.sto_birim1_ad AS birimAdi,
                   sth.sth_miktar AS miktar, sth.sth_birimfiyat AS bfiyat,
                   ISNULL(sth.sth_iskonto1,0) i1, ISNULL(sth.sth_iskonto2,0) i2, ISNULL(sth.sth_iskonto3,0) i3,
                   ISNULL(sth.sth_iskonto4,0) i4, ISNULL(sth.sth_iskonto5,0) i5, ISNULL(sth.sth_iskonto6,0) i6,
                   ISNULL(sth.sth_vergi_pntr,0) AS vpntr, sth.sth_kilitli AS kilitli,
                   -- KDV tevkifat türü — sıfırlanmış satırda 0 sayılır (bkz. Common/TevkifatOrani).
                   CASE WHEN ISNULL(sth.sth_tevkifat_sifirlandi_fl,0) <> 0 THEN 0
                        ELSE CAST(ISNULL(sth.sth_Tevkifat_turu,0) AS int) END AS tevkifatTuru,
                   CASE WHEN sth.sth_sip_uid <> CAST('{BosGuid}' AS uniqueidentifier) THEN 1 ELSE 0 END AS siparisten,
                   sip.sip_evrakno_seri AS teklifSeri, sip.sip_evrakno_sira AS teklifSira,
                   {BirimMaliyetSql} AS birimMaliyet,
                   -- Mikro'nun SATIR bazlı audit'i. Başlıktaki mikro_duzenleyen belge düzeyinde
                   -- tek bir isim veriyor (en yeni damgalı satır) → başkasının satırına yapışır.
                   kul.KULLANICI_UZUN_ADI AS mikroLastupAdi, sth.sth_lastup_date AS mikroLastupT
            FROM dbo.STOK_HAREKETLERI sth
            LEFT JOIN dbo.STOKLAR sto ON sto.sto_kod = sth.sth_stok_kod
            LEFT JOIN dbo.KULLANICILAR_VIEW kul ON kul.KULLANICI_NO = sth.sth_lastup_user
            LEFT JOIN dbo.SIPARISLER sip ON sip.sip_Guid = sth.sth_sip_uid AND sip.sip_iptal = 0
            -- Birim TL maliyet (kilitli USD × gün kuru) — kar/zarar ve araç sevk ile AYNI altyapı.
            -- Hem log hem de yedek boşsa 0 döner; istemci 0'ı 'maliyet bilinmiyor' sayar, kontrol yapmaz.
            LEFT JOIN dbo.STOK_MALIYET_HAREKET_LOG lg ON lg.sth_guid = sth.sth_Guid
            LEFT JOIN dbo.STOK_DOLAR_MALIYET dm ON dm.stok_kodu = sth.sth_stok_kod
            WHERE sth.sth_fat_uid IN {bacak} AND sth.sth_iptal = 0
            ORDER BY sth.sth_evrakno_seri, sth.sth_evrakno_sira, sth.sth_satirno", conn) { CommandTimeout = 60 };
        // The WHERE clause's parameters are added by FatEkle from belge; this is the only
        // parameter binding on this command.
        FatEkle(cmd, belge);
        using var r = await cmd.ExecuteReaderAsync();

        // Any NULL numeric column becomes 0, so a line with no cost in the log or the fallback
        // reads as birimMaliyet 0.
        decimal Dec(string kolon) => r[kolon] != DBNull.Value ? Convert.ToDecimal(r[kolon]) : 0m;

        // Trimmed text that ends up empty is stored as null, so callers only need to test for
        // null. A NULL sth_sip_uid makes the SQL comparison unknown, so siparisten falls to 0. An
        // order with sip_iptal set leaves teklifSeri and teklifSira null.
        while (await r.ReadAsync())
        {
            var stokIsim   = r["stokIsim"]?.ToString()?.Trim();
            var birimAdi   = r["birimAdi"]?.ToString()?.Trim();
            var teklifSeri = r["teklifSeri"]?.ToString()?.Trim();
            var lastupAdi  = r["mikroLastupAdi"]?.ToString()?.Trim();
            list.Add(new MikroSatir(
                (Guid)r["sthGuid"],
                Convert.ToInt32(r["satirno"]),
                r["stok"]?.ToString()?.Trim() ?? "",
                stokIsim is { Length: > 0 } ? stokIsim : null,
                birimAdi is { Length: > 0 } ? birimAdi : null,
                Dec("miktar"),
                Dec("bfiyat"),
                new decimal[] { Dec("i1"), Dec("i2"), Dec("i3"), Dec("i4"), Dec("i5"), Dec("i6") },
                r.GetInt32OrZero("vpntr"),
                r["kilitli"] != DBNull.Value && Convert.ToBoolean(r["kilitli"]),
                r["siparisten"] != DBNull.Value && Convert.ToInt32(r["siparisten"]) == 1,
                teklifSeri is { Length: > 0 } ? teklifSeri : null,
                r.GetInt32OrNull("teklifSira"),
                Dec("birimMaliyet"),
                lastupAdi is { Length: > 0 } ? lastupAdi : null,
                r["mikroLastupT"] != DBNull.Value ? Convert.ToDateTime(r["mikroLastupT"]) : (DateTime?)null,
                r.GetInt32OrZero("tevkifatTuru")));
        }
        return list;
    }

    /// <summary>
    /// Loads the staged current and original prices and the first three discount percentages for
    /// the invoice bound by FatEkle. If a line Guid appears more than once, the last row read wins.
    /// </summary>
    private static async Task<Dictionary<Guid, StageSatir>> StageOkuAsync(SqlConnection conn, Belge belge)
    {
        var map = new Dictionary<Guid, StageSatir>();
        using var cmd = new SqlCommand(@"
            SELECT s.sth_guid, s.birim_fiyat, s.isk1_yuzde, s.isk2_yuzde, s.isk3_yuzde,
                   s.orij_birim_fiyat, s.orij_isk1_yuzde, s.orij_isk2_yuzde, s.orij_isk3_yuzde
            FROM dbo.APP_IRSALIYE_FIYAT_SATIR s
            INNER JOIN dbo.APP_IRSALIYE_FIYATLAMA f ON f.id = s.fiyatlama_id
            WHERE f.fatura_guid = @fat", conn);
        FatEkle(cmd, belge);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // The current columns are converted directly, so they must be non-NULL. The orij_
            // columns may be NULL and go through NullDec.
            map[(Guid)r["sth_guid"]] = new StageSatir(
                Convert.ToDecimal(r["birim_fiyat"]),
                Convert.ToDecimal(r["isk1_yuzde"]),
                Convert.ToDecimal(r["isk2_yuzde"]),
                Convert.ToDecimal(r["isk3_yuzde"]),
                NullDec(r["orij_birim_fiyat"]),
                NullDec(r["orij_isk1_yuzde"]),
                NullDec(r["orij_isk2_yuzde"]),
                NullDec(r["orij_isk3_yuzde"]));
        }
        return map;

        static decimal? NullDec(object deger) => deger is null or DBNull ? null : Convert.ToDecimal(deger);
    }

    /// <summary>
    /// Returns the list name matching the new price and, only when the price changed and a base
    /// exists, the base price's list name. The base name is dropped when it is null or equals the
    /// new name case-insensitively. For example, if both prices map to the same list, the result is
    /// (name, null).
    /// </summary>
    private static (string?, string?) ListeAdlari(IReadOnlyList<FiyatListeEslestirici.Kayit> listeler, decimal yeniFiyat, decimal? bazFiyat, bool fiyatDegisti)
    {
        var yeniAd = FiyatListeEslestirici.Ad(listeler, yeniFiyat);
        if (!fiyatDegisti || bazFiyat is not decimal baz)
            return (yeniAd, null);
        var bazAd = FiyatListeEslestirici.Ad(listeler, baz);
        return (yeniAd, bazAd != null && !string.Equals(bazAd, yeniAd, StringComparison.OrdinalIgnoreCase) ? bazAd : null);
    }

    /// <summary>
    /// A missing base price counts as no change. Both sides pass through R2 before the comparison.
    /// </summary>
    private static bool FiyatDegistiMi(decimal? baz, decimal yeni)
        => baz.HasValue && R2(baz.Value) != R2(yeni);

    private static async Task<Dictionary<Guid, DegistirenIzi>> DegisenKimToplu(SqlConnection conn, List<Guid> faturaGuidleri)
    {
        var map = new Dictionary<Guid, DegistirenIzi>();
        var tekil = faturaGuidleri.Distinct().ToList();
        if (tekil.Count == 0)
            return map;

        foreach (var parca in Parcala(tekil))
        {
            if (parca.Count == 0) continue;
            var adlar = new List<string>(parca.Count);
            for (int i = 0; i < parca.Count; i++)
                adlar.Add($"@dg{i}");

            using var cmd = new SqlCommand(@"
                SELECT l.fatura_guid, l.sth_guid, l.stok_kod, l.kullanici_adi, l.olusturma_t, l.detay
                FROM dbo.APP_IRSALIYE_FIYAT_LOG l
                WHERE l.fatura_guid IN (" + string.Join(", ", adlar) + @")
                  AND l.satirno IS NOT NULL
                  AND (l.sth_guid IS NOT NULL OR l.stok_kod IS NOT NULL)
                ORDER BY l.fatura_guid, l.olusturma_t ASC, l.id ASC", conn) { CommandTimeout = AppDamgaToleransSn };
            for (int i = 0; i < parca.Count; i++)
                cmd.Parameters.Add($"@dg{i}", SqlDbType.UniqueIdentifier).Value = parca[i];

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                if (r["fatura_guid"] == DBNull.Value) continue;
                var faturaGuid = (Guid)r["fatura_guid"];
                var ad = r["kullanici_adi"]?.ToString()?.Trim();
                (string?, DateTime?) kimZaman = (ad is { Length: > 0 } ? ad : null, UtcOrNull(r["olusturma_t"]));
                if (!map.TryGetValue(faturaGuid, out var iz))
                    map[faturaGuid] = iz = new DegistirenIzi();
                // KayitVar is set before the initial-price filter. An invoice whose log holds only
                // initial-price entries therefore reports KayitVar true but has empty maps.
                iz.KayitVar = true;

                // İlk fiyat kayıtları değişiklik sayılmaz.
                var detay = r["detay"]?.ToString();
                if (detay is { Length: > 0 } && detay.StartsWith(IlkFiyatOneki, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Entries that have a line Guid are keyed by it. Otherwise the trimmed stock code
                // is the key, and an empty code is ignored.
                if (r["sth_guid"] != DBNull.Value)
                {
                    iz.Guidli[(Guid)r["sth_guid"]] = kimZaman;
                }
                else
                {
                    var stok = r["stok_kod"]?.ToString()?.Trim();
                    if (stok is { Length: > 0 })
                        iz.Stoklu[stok] = kimZaman;
                }
            }
        }
        return map;
    }

    /// <summary>
    /// Single-invoice form of DegisenKimToplu. An invoice with no log rows gets a fresh, empty
    /// DegistirenIzi rather than null.
    /// </summary>
    private static async Task<DegistirenIzi> DegisenKimOkuAsync(SqlConnection conn, Belge belge)
    {
        var map = await DegisenKimToplu(conn, new List<Guid> { belge.FaturaGuid });
        return map.GetValueOrDefault(belge.FaturaGuid) ?? new DegistirenIzi();
    }

    /// <summary>
    /// Lines without an original unit price are skipped, and so are lines for which FiyatDetay
    /// returns null. Quantities go to FiyatDetay only when an original quantity exists; otherwise
    /// both quantity arguments are null. Missing original discounts default to 0.
    /// </summary>
    private static List<KagitDegisimDto> SatirDegisimleri(IReadOnlyList<GunlukFiyatDegisimSatirDto> satirlar, DegistirenIzi? kimZaman)
    {
        var liste = new List<KagitDegisimDto>();
        foreach (var s in satirlar)
        {
            if (s.OrijBirimFiyat is not decimal orijBf) continue;
            var detay = FiyatDetay(
                R2(orijBf),
                R4(s.OrijIsk1.GetValueOrDefault()),
                R4(s.OrijIsk2.GetValueOrDefault()),
                R4(s.OrijIsk3.GetValueOrDefault()),
                R2(s.YeniBirimFiyat),
                R4(s.YeniIsk1),
                R4(s.YeniIsk2),
                R4(s.YeniIsk3),
                true,
                s.OrijMiktar,
                s.OrijMiktar.HasValue ? s.Miktar : (decimal?)null);
            if (detay == null) continue;

            // With no trace object, the user and time stay null. Otherwise Bul looks the line up
            // by Guid and stock code.
            var (kullanici, zaman) = kimZaman?.Bul(s.SthGuid, s.StokKod) ?? ((string?)null, (DateTime?)null);
            liste.Add(new KagitDegisimDto
            {
                SthGuid      = s.SthGuid,
                StokKod      = s.StokKod,
                Detay        = detay,
                KullaniciAdi = kullanici,
                Zaman        = zaman,
            });
        }
        return liste;
    }

    /// <summary>
    /// Takes the largest Data value stored against the customer's Guid for TableID 31. A missing
    /// customer, a NULL value or whitespace-only text all give null; any other value is trimmed.
    /// </summary>
    private static async Task<string?> CariNotOkuAsync(SqlConnection conn, string cariKod)
    {
        using var cmd = new SqlCommand(@"
            SELECT (SELECT MAX(td.Data) FROM dbo.mye_TextData td
                    WHERE td.Record_uid = c.cari_Guid AND td.TableID = 31) AS notu
            FROM dbo.CARI_HESAPLAR c WHERE c.cari_kod = @cari", conn) { CommandTimeout = 60 };
        cmd.Parameters.AddWithValue("@cari", cariKod);
        var sonuc = await cmd.ExecuteScalarAsync();
        return sonuc is null or DBNull || string.IsNullOrWhiteSpace(sonuc.ToString())
            ? null
            : sonuc.ToString()!.Trim();
    }

    /// <summary>
    /// Yields consecutive slices of at most 500 items. For example, 1200 items give slices of 500,
    /// 500 and 200, and an empty list yields nothing.
    /// </summary>
    private static IEnumerable<List<T>> Parcala<T>(List<T> kaynak)
    {
        for (int i = 0; i < kaynak.Count; i += 500)
            yield return kaynak.GetRange(i, Math.Min(500, kaynak.Count - i));
    }

    private static (string, List<(string, object)>) InListe(string onEk, List<string> degerler)
    {
        var adlar = new List<string>(degerler.Count);
        var prm = new List<(string, object)>(degerler.Count);
        for (int i = 0; i < degerler.Count; i++)
        {
            var ad = $"@{onEk}{i}";
            adlar.Add(ad);
            prm.Add((ad, degerler[i]));
        }
        return (string.Join(", ", adlar), prm);
    }

    private static (string, List<(string, Guid)>) InListeGuid(string onEk, List<string> degerler)
    {
        var adlar = new List<string>(degerler.Count);
        var prm = new List<(string, Guid)>(degerler.Count);
        for (int i = 0; i < degerler.Count; i++)
        {
            if (!Guid.TryParse(degerler[i], out var guid)) continue;
            var ad = $"@{onEk}{i}";
            adlar.Add(ad);
            prm.Add((ad, guid));
        }
        return (string.Join(", ", adlar), prm);
    }

    /// <summary>
    /// Recomputes each staged line with the staged price and discounts but Mikro's quantity, VAT
    /// pointer and withholding type. Staged lines missing from mikroMap are left out of both the
    /// sums and the count.
    /// </summary>
    private static (decimal, decimal, int) MikroToplamHesapla(Dictionary<Guid, StageSatir> staged, Dictionary<Guid, MikroSatir> mikroMap)
    {
        decimal toplam = 0m;
        decimal tevkifat = 0m;
        int satirSayisi = 0;
        foreach (var (sthGuid, st) in staged)
        {
            if (!mikroMap.TryGetValue(sthGuid, out var m)) continue;
            var kdvPct = KdvPointerHelper.OranYuzde(m.Vpntr);
            var (_, _, matrah, kdv) = SatirHesapla(st.BFiyat, m.Miktar, new decimal[] { st.I1, st.I2, st.I3 }, kdvPct);
            toplam += matrah + kdv;
            tevkifat += TevkifatOrani.SatirTutari(kdv, m.TevkifatTuru);
            satirSayisi++;
        }
        // Returns the gross total and the total net of withholding, both rounded half away from
        // zero (10.005 becomes 10.01), along with the number of lines counted.
        return (Math.Round(toplam, 2, MidpointRounding.AwayFromZero),
                Math.Round(toplam - tevkifat, 2, MidpointRounding.AwayFromZero),
                satirSayisi);
    }

    private static void MikroSatirSqlEkle(StringBuilder sb, List<(string, object)> prm, int i, Guid sthGuid, StageSatir st, MikroSatir m, bool gercekDegisim)
    {
        var kdvPct = KdvPointerHelper.OranYuzde(m.Vpntr);
        // SatirHesapla's discount result is read at indexes 0 to 5 below, even though only three
        // discount rates are passed in.
        var (tutar, isk, _, vergi) = SatirHesapla(st.BFiyat, m.Miktar, new decimal[] { st.I1, st.I2, st.I3 }, kdvPct);
        // Yalnız gerçek değişimde Mikro'nun satır damgası güncellenir.
        var damga = gercekDegisim
            ? "," + Environment.NewLine + "                sth_lastup_user=@mu, sth_lastup_date=@now"
            : "";
        // The update touches only a non-cancelled line within the invoice's line set that also
        // meets YazilabilirKosul. Each statement's affected-row count is added to @yazilan, so a
        // line that was skipped contributes 0.
        sb.AppendLine($@"UPDATE dbo.STOK_HAREKETLERI
            SET sth_birimfiyat=@ubf{i}, sth_tutar=@utut{i},
                sth_iskonto1=@ui1{i}, sth_iskonto2=@ui2{i}, sth_iskonto3=@ui3{i}, sth_iskonto4=@ui4{i}, sth_iskonto5=@ui5{i}, sth_iskonto6=@ui6{i},
                sth_vergi=@uvg{i}{damga}
            WHERE sth_Guid=@usg{i} AND sth_fat_uid IN {FaturaBacakSetSql} AND sth_iptal=0
              AND ({YazilabilirKosul});
            SET @yazilan += @@ROWCOUNT;");
        // Ten parameters are added for each line: the line Guid, unit price, amount, six discounts
        // and the tax amount.
        prm.Add(($"@usg{i}", sthGuid));
        prm.Add(($"@ubf{i}", st.BFiyat));
        prm.Add(($"@utut{i}", tutar));
        for (int n = 0; n < 6; n++)
            prm.Add(($"@ui{n + 1}{i}", isk[n]));
        prm.Add(($"@uvg{i}", vergi));
    }
}
