/*
 * Builds two kinds of invoice data from the Mikro tables and the app's own pricing tables. The
 * first method takes many invoice GUIDs and reads them in chunks. For each stock line it compares
 * the old price with the current price, works out the net, VAT and withholding amounts, and finds
 * out who changed the line. It then corrects that changer from the Mikro field log. The second
 * method reads one document's return flag and its referenced return invoice into a copy of the
 * price sheet DTO. Both methods work on a connection the caller has already opened.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    /// <summary>
    /// Returns the lines grouped by invoice GUID string, plus the set of invoices that have at
    /// least one app price row. Invoices that return no rows are left out of the dictionary.
    /// gonderimler is looked up per invoice to judge whether a Mikro stamp belongs to the app's own
    /// send.
    /// </summary>
    private static async Task<(Dictionary<string, List<GunlukFiyatDegisimSatirDto>> Onemli,
                       HashSet<string> Ontutuldu)> GunlukFiyatDegisimleriAsync(
        SqlConnection conn, List<string> faturaGuidleri, IReadOnlyDictionary<string, DateTime?> gonderimler,
        ILogger logger)
    {
        // Both collections ignore case, so the same GUID text in another case falls into the same
        // bucket.
        var onemli = new Dictionary<string, List<GunlukFiyatDegisimSatirDto>>(StringComparer.OrdinalIgnoreCase);
        var ontutulduSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Parametre sınırı aşılmasın diye faturaGuidleri parçalar halinde sorgulanır.
        foreach (var parca in Parcala(faturaGuidleri))
        {
            // An empty chunk gives no IN list and is skipped, because `IN ()` is invalid SQL.
            var (inList, listParametreleri) = InListeGuid("fg", parca);
            if (inList.Length == 0) continue;

            // One row per non-cancelled stock line of each anchor invoice. The app price row is
            // matched on both the line GUID and that invoice's pricing record. The first-price row
            // is matched on the line GUID alone. @guncelKur is declared first so that
            // BirimMaliyetSql can use it.
            using var cmd = new SqlCommand(
                $@"
                -- Maliyet yedeği için güncel kur (bkz. {nameof(BirimMaliyetSql)}).
                DECLARE @guncelKur decimal(18,6) = (SELECT TOP 1 usd_satis FROM dbo.TCMB_DOVIZ_KURU ORDER BY tarih DESC);

                SELECT CAST(capa.cha_Guid AS nvarchar(50)) AS fat,
                       sth.sth_Guid AS sthGuid,
                       sth.sth_satirno AS satirno, sth.sth_stok_kod AS stok,
                       sto.sto_isim AS stokIsim, sto.sto_birim1_ad AS birimAdi,
                       sth.sth_miktar AS miktar, sth.sth_birimfiyat AS bfiyat,
                       ISNULL(sth.sth_iskonto1,0) i1, ISNULL(sth.sth_iskonto2,0) i2, ISNULL(sth.sth_iskonto3,0) i3,
                       ISNULL(sth.sth_iskonto4,0) i4, ISNULL(sth.sth_iskonto5,0) i5, ISNULL(sth.sth_iskonto6,0) i6,
                       ISNULL(sth.sth_vergi_pntr,0) AS vpntr,
                       -- KDV tevkifat türü — tekil kağıtla (SatirlariOkuAsync) AYNI ifade: sıfırlanmış
                       -- satırda 0 (bkz. Common/TevkifatOrani). PDF'in Ödenecek satırı + sonraki bakiyesi.
                       CASE WHEN ISNULL(sth.sth_tevkifat_sifirlandi_fl,0) <> 0 THEN 0
                            ELSE CAST(ISNULL(sth.sth_Tevkifat_turu,0) AS int) END AS tevkifatTuru,
                       CASE WHEN sth.sth_sip_uid <> CAST('{BosGuid}' AS uniqueidentifier) THEN 1 ELSE 0 END AS siparisten,
                       sip.sip_evrakno_seri AS teklifSeri, sip.sip_evrakno_sira AS teklifSira,
                       s.birim_fiyat AS s_bf, s.isk1_yuzde AS s_i1, s.isk2_yuzde AS s_i2, s.isk3_yuzde AS s_i3,
                       s.orij_birim_fiyat AS o_bf, s.orij_isk1_yuzde AS o_i1, s.orij_isk2_yuzde AS o_i2, s.orij_isk3_yuzde AS o_i3,
                       ilk.birim_fiyat AS k_bf, ilk.isk1_yuzde AS k_i1, ilk.isk2_yuzde AS k_i2, ilk.isk3_yuzde AS k_i3,
                       ilk.miktar AS k_mik,
                       -- Satırın KENDİ Mikro damgası: app'in değişiklik kaydı olmayan kalemde farkın
                       -- tek olası sahibi (ekrandaki kartla aynı kural). Damga YEREL saattir.
                       sth.sth_lastup_date AS mikroT, kul.KULLANICI_UZUN_ADI AS mikroKim,
                       {BirimMaliyetSql} AS birimMaliyet
                FROM dbo.STOK_HAREKETLERI sth
                {CapaJoinSql}
                LEFT JOIN dbo.KULLANICILAR_VIEW kul ON kul.KULLANICI_NO = sth.sth_lastup_user
                LEFT JOIN dbo.STOKLAR sto ON sto.sto_kod = sth.sth_stok_kod
                -- Kaynak teklif (sipariş): PDF'in Teklif sütunu. sip_Guid PK → satır başına seek.
                LEFT JOIN dbo.SIPARISLER sip ON sip.sip_Guid = sth.sth_sip_uid AND sip.sip_iptal = 0
                -- Birim TL maliyet (kilitli USD × gün kuru) — kar/zarar, araç sevk ve fiyatlandırma
                -- ekranıyla AYNI altyapı. Log boşsa güncel kilide düşülür; ikisi de yoksa 0 döner ve
                -- PDF 0'ı maliyet-bilinmiyor sayıp maliyet-altı uyarısı basmaz.
                LEFT JOIN dbo.STOK_MALIYET_HAREKET_LOG lg ON lg.sth_guid = sth.sth_Guid
                LEFT JOIN dbo.STOK_DOLAR_MALIYET dm ON dm.stok_kodu = sth.sth_stok_kod
                -- App kaydı ÇIPA GUID'i ile bağlanır (capa, cha DEĞİL): cha burada kalemin KENDİ
                -- bacağıdır ve fiyatlandırma kaydı belge düzeyindedir. Dörtlü ile bağlıyken yeniden
                -- numaralanmış belgede kayıt ya kaybolur ya da başka belgeye yapışırdı.
                LEFT JOIN dbo.APP_IRSALIYE_FIYATLAMA f ON f.fatura_guid = capa.cha_Guid
                LEFT JOIN dbo.APP_IRSALIYE_FIYAT_SATIR s
                       ON s.sth_guid = sth.sth_Guid AND s.fiyatlama_id = f.id
                LEFT JOIN dbo.APP_FATURA_ILK_FIYAT ilk ON ilk.sth_guid = sth.sth_Guid
                WHERE capa.cha_Guid IN ({inList}) AND sth.sth_iptal = 0
                -- Sıralamadan sth_fat_uid ÇIKARILDI ve cha_satir_no ile DEĞİŞTİRİLMEDİ: bir bacak
                -- birden çok irsaliye taşıyabiliyor ve bacak sırası 3 faturada zaman sırasına ters.
                -- Doğru sıra kalem düzeyinde; kova içi sıra reader sırasından korunur.
                ORDER BY sth.sth_evrakno_seri, sth.sth_evrakno_sira, sth.sth_satirno", conn);
            cmd.CommandTimeout = AppDamgaToleransSn;
            // Each generated IN-list name gets its GUID as a typed uniqueidentifier parameter.
            foreach (var (isim, guid) in listParametreleri)
                cmd.Parameters.Add(isim, SqlDbType.UniqueIdentifier).Value = guid;
            await using var r = await cmd.ExecuteReaderAsync();

            while (await r.ReadAsync())
            {
                // A null invoice value falls back to a non-null key so the dictionary lookup below
                // cannot throw.
                var cha = MetinOku("fat", r) ?? "";
                var miktar = OndalikOku("miktar", r);
                var bf = OndalikOku("bfiyat", r);
                var isk = new[] { OndalikOku("i1", r), OndalikOku("i2", r), OndalikOku("i3", r), OndalikOku("i4", r), OndalikOku("i5", r), OndalikOku("i6", r) };

                // The VAT percentage comes from the line's tax pointer, with 0 when the column is
                // null.
                var kdvYuzde = Common.KdvPointerHelper.OranYuzde(r.GetInt32OrZero("vpntr"));

                // Any line with an app price marks its whole invoice as held in the second result.
                if (OndalikOkuNull("s_bf", r).HasValue) ontutulduSet.Add(cha);

                var yeniBf = bf;
                // The current price, the quantity and all six discount columns are reduced to the
                // three discount values that the DTO carries.
                var (yeniIsk1, yeniIsk2, yeniIsk3) = Isk123Yuzde(bf, miktar, isk);

                // Eski fiyat: ilk fiyat kaydı yoksa app satırındaki orijinal fiyat.
                var eskiBf = OndalikOkuNull("k_bf", r);
                var eskiIsk1 = OndalikOkuNull("k_i1", r);
                var eskiIsk2 = OndalikOkuNull("k_i2", r);
                var eskiIsk3 = OndalikOkuNull("k_i3", r);
                // The fallback runs whenever k_bf is null, whether the first-price row is missing
                // or its price is null. If the app's original price is null as well, the discounts
                // read from k_i1–k_i3 are kept.
                if (eskiBf == null)
                {
                    var orijBf = OndalikOkuNull("o_bf", r);
                    if (orijBf != null)
                    {
                        eskiBf = orijBf;
                        eskiIsk1 = OndalikOkuNull("o_i1", r);
                        eskiIsk2 = OndalikOkuNull("o_i2", r);
                        eskiIsk3 = OndalikOkuNull("o_i3", r);
                    }
                }
                // R2 is applied only when an old price was found, so a missing old price stays
                // null.
                if (eskiBf != null) eskiBf = R2(eskiBf.Value);

                // The amounts are computed from the new price and the three reduced discounts.
                // Only the last two results are used, as the net and VAT amounts.
                var (_, _, neteskStopaj, neteskKdv) = SatirHesapla(yeniBf, miktar, new[] { yeniIsk1, yeniIsk2, yeniIsk3 }, kdvYuzde);

                // Lines are appended in reader order, so each invoice's list keeps the query's
                // ORDER BY: series, then sequence, then line number.
                if (!onemli.TryGetValue(cha, out var satirlar))
                    onemli[cha] = satirlar = new List<GunlukFiyatDegisimSatirDto>();

                // The stock name falls back to the stock code, and OrijMiktar comes from the
                // first-price row. Withholding is derived from the VAT amount and the type read in
                // SQL, which is 0 on a zeroed line. MikroDegistirenAdi is null when
                // MikroDamgasiAppinMi treats the line's stamp as the app's own send for that
                // invoice. Otherwise it holds the Mikro user from the stamp.
                satirlar.Add(new GunlukFiyatDegisimSatirDto
                {
                    SthGuid = r["sthGuid"] != DBNull.Value ? (Guid)r["sthGuid"] : null,
                    SatirNo = r.GetInt32OrZero("satirno"),
                    StokKod = MetinOku("stok", r),
                    StokIsim = MetinOku("stokIsim", r) ?? MetinOku("stok", r),
                    BirimAdi = MetinOku("birimAdi", r),
                    Miktar = miktar,
                    YeniBirimFiyat = yeniBf,
                    YeniIsk1 = yeniIsk1,
                    YeniIsk2 = yeniIsk2,
                    YeniIsk3 = yeniIsk3,
                    OrijBirimFiyat = eskiBf,
                    OrijIsk1 = eskiIsk1,
                    OrijIsk2 = eskiIsk2,
                    OrijIsk3 = eskiIsk3,
                    OrijMiktar = OndalikOkuNull("k_mik", r),
                    NetTutar = neteskStopaj,
                    KdvTutar = neteskKdv,
                    KdvOrani = kdvYuzde,
                    TevkifatTutar = TevkifatOrani.SatirTutari(neteskKdv, r.GetInt32OrZero("tevkifatTuru")),
                    BirimMaliyet = OndalikOku("birimMaliyet", r),
                    Degisti = Degisti(eskiBf, eskiIsk1, eskiIsk2, eskiIsk3, yeniBf, yeniIsk1, yeniIsk2, yeniIsk3, OndalikOkuNull("k_mik", r), miktar),
                    MikroDegistirenAdi = MikroDamgasiAppinMi(
                            r["mikroT"] != DBNull.Value ? Convert.ToDateTime(r["mikroT"]) : null,
                            gonderimler.GetValueOrDefault(cha))
                        ? null
                        : MetinOku("mikroKim", r),
                    Siparisten = r["siparisten"] != DBNull.Value && Convert.ToInt32(r["siparisten"]) == 1,
                    TeklifSeri = MetinOku("teklifSeri", r),
                    TeklifSira = r.GetInt32OrNull("teklifSira"),
                });
            }
        }

        // Asıl değiştiren Mikro alan logundan okunur.
        var appSthGuidleri = onemli.Values.SelectMany(v => v).Where(s => s.SthGuid.HasValue).Select(s => s.SthGuid!.Value).ToList();
        // This lookup runs after every chunk's reader has been disposed, on the same connection,
        // and covers only lines with a GUID.
        var mikroAlanDegistiren = await MikroAlanLoguAsync(conn, appSthGuidleri, logger);
        if (mikroAlanDegistiren.Count > 0)
            foreach (var satirlar in onemli.Values)
                for (var i = 0; i < satirlar.Count; i++)
                {
                    var guid = satirlar[i].SthGuid;
                    // Only a non-null name from the field log overrides the stamp-based name.
                    // Lines missing from the log keep the name chosen above.
                    if (guid.HasValue && mikroAlanDegistiren.GetValueOrDefault(guid.Value) is { } kim)
                        satirlar[i] = satirlar[i] with { MikroDegistirenAdi = kim };
                }

        return (onemli, ontutulduSet);
    }

    /// <summary>
    /// Fills the return fields on a copy of kagit. stoksuz picks which leg-set SQL fragment both
    /// subqueries filter on.
    /// </summary>
    private static async Task<FiyatlamaKagitDto> SatisIadeBilgiAsync(
        SqlConnection conn, Belge belge, bool stoksuz, FiyatlamaKagitDto kagit)
    {
        // Selecting FROM a one-row derived table with OUTER APPLY yields exactly one row even when
        // no legs or e-document rows match. In that case iade is 0 and both reference columns are
        // NULL. The reference is the most recently updated e-document row whose return invoice
        // number is not blank.
        using var cmd = new SqlCommand(
            $@"
            SELECT ISNULL(bacak.iade, 0)     AS iade,
                   ref.ebh_iade_fat_no1      AS iade_fat_no,
                   ref.ebh_iade_fat_tarihi1  AS iade_fat_tarih
            FROM (SELECT 1 AS x) d
            OUTER APPLY (
                SELECT MAX(CAST(ISNULL(b.cha_normal_Iade, 0) AS int)) AS iade
                  FROM dbo.CARI_HESAP_HAREKETLERI b
                 WHERE b.cha_Guid IN {(stoksuz ? StoksuzBacakSetSql : FaturaBacakSetSql)}) bacak
            OUTER APPLY (
                SELECT TOP 1 e.ebh_iade_fat_no1, e.ebh_iade_fat_tarihi1
                  FROM dbo.EBELGE_EVRAK_HAREKETLERI e
                 WHERE e.ebh_related_uid IN {(stoksuz ? StoksuzBacakSetSql : FaturaBacakSetSql)}
                   AND LTRIM(RTRIM(ISNULL(e.ebh_iade_fat_no1, N''))) <> N''
                 ORDER BY e.ebh_lastup_date DESC) ref", conn);
        cmd.CommandTimeout = 60;

        // FatEkle binds the document's parameters, which the leg-set fragments in both subqueries
        // refer to.
        FatEkle(cmd, belge);

        await using var r = await cmd.ExecuteReaderAsync();
        // If no row is read, kagit is returned unchanged.
        if (!await r.ReadAsync()) return kagit;

        // iade is the MAX of the legs' return flags, so a single flagged leg is enough to make it
        // 1.
        var iade = r.GetInt32OrZero("iade");
        var iadeNoRaw = r["iade_fat_no"]?.ToString()?.Trim();
        // A number that is blank after trimming counts as no reference.
        var iadeNo = iadeNoRaw is { Length: > 0 } ? iadeNoRaw : null;
        DateTime? iadeTarih = null;
        if (r["iade_fat_tarih"] != DBNull.Value)
        {
            var d = Convert.ToDateTime(r["iade_fat_tarih"]);
            // Dates before 1900 are treated as no date.
            iadeTarih = d.Year >= 1900 ? d : null;
        }

        // Either signal marks the document as a return. For example, flag 0 with a number gives
        // Iade true and keeps the date. Flag 1 with no number gives Iade true, a null number and a
        // null date, because the date is kept only alongside a number.
        return kagit with { Iade = iade == 1 || iadeNo != null, IadeFaturaNo = iadeNo, IadeFaturaTarihi = iadeNo != null ? iadeTarih : null };
    }
}
