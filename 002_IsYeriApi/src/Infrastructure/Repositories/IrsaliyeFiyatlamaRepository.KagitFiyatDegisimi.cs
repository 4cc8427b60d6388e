/*
 * Builds the detail of one delivery note for the price-change screen, reading everything over a
 * single SQL Server connection. The document is resolved and its header read, the caller's scope
 * is checked against the header's Plasiyer, and a note flagged Stoksuz raises
 * StoksuzKagitPdfYokException. Rows then come either from a chosen revision's snapshot or from the
 * live stock movements, and each row is paired with the first-price record for its original
 * values. Price list names, paper, customer note, revision list and change trail are added last; a
 * missing document, header or revision yields null.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Contracts.Irsaliye;
using Microsoft.Data.SqlClient;
using System.Data;

namespace IsYeriApi.Infrastructure.Repositories;

/// <summary>
/// “Fiyatlandırılmadı” ekranı için Mikro SQL Server’dan okuma.
/// </summary>
public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    public async Task<GunlukFiyatDegisimBelgeDto?> GetKagitFiyatDegisimAsync(
        string seri, int sira, string cariKod, DateTime tarih,
        bool tamErisim, string? temsilciKodlari, int? revizyonNo)
    {
        // Every read below shares this one open connection, and it is disposed when the method
        // returns or throws.
        await using var baglanti = await _factory.CreateOpenConnectionAsync();

        // Only the date part of tarih is used, so a time of day in the request does not affect
        // which document is found; null means no match and the caller gets null.
        var belge = await BelgeCozAsync(baglanti, seri, sira, cariKod, tarih.Date, true);
        if (belge is null) return null;

        // İzin: çözülen belgenin temsilcisi kapsam filtresine uymalı.
        var baslik = await BaslikOkuAsync(baglanti, belge);
        // The header is needed before anything else because both the scope check and the Stoksuz
        // test depend on it.
        if (baslik is null) return null;
        // A header with no Plasiyer is checked as an empty string rather than skipped.
        IrsaliyeFiyatlamaRepository.ScopeKontrol(tamErisim, temsilciKodlari, baslik.Plasiyer ?? string.Empty);

        // PDF basılmamış (stoksuz) kâğıt → detayı hiç açma.
        if (baslik.Stoksuz) throw new StoksuzKagitPdfYokException();

        // İlk-fiyat kaydı.
        var ilkFiyat = await IlkFiyatOkuAsync(baglanti, belge);

        var satirlar = new List<GunlukFiyatDegisimSatirDto>();

        // Status and the "changed by" fields start from the header and are replaced only in the
        // revision view.
        var durum = baslik.Durum;
        var durumPasif = false;
        string? degistiren = null;
        DateTime? degistirenZaman = null;

        // A revision number selects the snapshot view; without one the rows are computed from
        // current data.
        if (revizyonNo.HasValue)
        {
            // Revizyon görünümü: satırlar revizyon snapshot’ından; “Orijinal” sütunları
            // ilk-fiyat kaydından, “Yeni” sütunları seçilen revizyondan gelir.
            var rev = await RevizyonSnapshotOkuAsync(baglanti, belge, revizyonNo.Value);
            // An unknown revision number is treated like an unknown document and returns null.
            if (rev is null) return null;

            durum = rev.Durum; // o revizyonun fiyat durumu.
            degistiren = rev.KullaniciAdi;
            degistirenZaman = rev.Zaman;

            foreach (var r in rev.Satirlar)
            {
                // No stage row is passed here, so the original values come only from the
                // first-price record.
                var baz = BazFiyat(r.SthGuid, ilkFiyat, null);
                satirlar.Add(new GunlukFiyatDegisimSatirDto
                {
                    SthGuid = r.SthGuid,
                    SatirNo = r.SatirNo,
                    StokKod = r.StokKod,
                    StokIsim = r.StokIsim ?? r.StokKod,
                    BirimAdi = r.BirimAdi,
                    Miktar = r.Miktar,
                    YeniBirimFiyat = r.BFiyat,
                    YeniIsk1 = r.I1,
                    YeniIsk2 = r.I2,
                    YeniIsk3 = r.I3,
                    OrijBirimFiyat = baz.BirimFiyat,
                    OrijIsk1 = baz.Isk1,
                    OrijIsk2 = baz.Isk2,
                    OrijIsk3 = baz.Isk3,
                    NetTutar = r.Net,
                    KdvTutar = r.Kdv,
                    KdvOrani = r.KdvOrani,
                    TevkifatTutar = TevkifatOrani.SatirTutari(r.Kdv, r.TevkifatTuru),
                    BirimMaliyet = r.BirimMaliyet,
                    OrijMiktar = BazMiktar(r.SthGuid, ilkFiyat),
                    Degisti = Degisti(
                        baz.BirimFiyat, baz.Isk1, baz.Isk2, baz.Isk3,
                        r.BFiyat, r.I1, r.I2, r.I3,
                        BazMiktar(r.SthGuid, ilkFiyat), r.Miktar),
                    // Siparişten bilgisi yoksa varsayılan true.
                    Siparisten = r.Siparisten ?? true,
                    TeklifSeri = r.TeklifSeri, TeklifSira = r.TeklifSira
                });
            }
        }
        else
        {
            // Canlı durum: STOK_HAREKETLERI’nden taze okuma.
            var satirlar_ = await SatirlariOkuAsync(baglanti, belge, null);

            // Stage rows and field-log names are both keyed by SthGuid so that each live row can
            // be matched directly.
            IReadOnlyDictionary<Guid, StageSatir> stage = await StageOkuAsync(baglanti, belge);
            IReadOnlyDictionary<Guid, string> degistirenlerAd = await MikroAlanLoguAsync(
                baglanti,
                satirlar_.Select(m => m.SthGuid).ToList(), _logger);
            // The note counts as not priced only when no live row has a stage entry; with zero
            // rows All returns true, so an empty note is also reported as not priced.
            durumPasif = satirlar_.All(m => !stage.ContainsKey(m.SthGuid));
            foreach (var m in satirlar_)
            {
                // The VAT rate is a percentage derived from the row's Vpntr value and is reused
                // for both the line calculation and KdvOrani.
                var vusoran = KdvPointerHelper.OranYuzde(m.Vpntr);

                StageSatir? s = stage.GetValueOrDefault(m.SthGuid);
                var biriytFiyat = m.BFiyat;
                // Discount percentages are derived back from the stored unit price, quantity and
                // discount amounts, because the live row holds amounts rather than rates.
                var iskontoIbre = Isk123Yuzde(m.BFiyat, m.Miktar, m.IskTutar);
                var isk1 = iskontoIbre.Item1;
                var isk2 = iskontoIbre.Item2;
                var isk3 = iskontoIbre.Item3;
                var baz = BazFiyat(m.SthGuid, ilkFiyat, s);
                // Net and VAT are recomputed from price, quantity, the three derived rates and the
                // VAT rate instead of being copied from the stored row.
                var (_, _, nSat, nKdv) = SatirHesapla(biriytFiyat, m.Miktar, new[] { isk1, isk2, isk3 }, vusoran);
                // Unlike the revision view, Degisti here also gets the base amount and the row's
                // three discount amounts, so the change check can compare amounts as well as
                // rates.
                satirlar.Add(new GunlukFiyatDegisimSatirDto
            {
                SthGuid = m.SthGuid,
                SatirNo = m.SatirNo,
                StokKod = m.Stok,
                StokIsim = m.StokIsim ?? m.Stok,
                BirimAdi = m.BirimAdi,
                Miktar = m.Miktar,
                YeniBirimFiyat = biriytFiyat,
                YeniIsk1 = isk1,
                YeniIsk2 = isk2,
                YeniIsk3 = isk3,
                OrijBirimFiyat = baz.BirimFiyat,
                OrijIsk1 = baz.Isk1,
                OrijIsk2 = baz.Isk2,
                OrijIsk3 = baz.Isk3,
                NetTutar = nSat,
                KdvTutar = nKdv,
                KdvOrani = vusoran,
                TevkifatTutar = TevkifatOrani.SatirTutari(nKdv, m.TevkifatTuru),
                BirimMaliyet = m.BirimMaliyet,
                OrijMiktar = BazMiktar(m.SthGuid, ilkFiyat),
                Degisti = Degisti(
                    baz.BirimFiyat, baz.Isk1, baz.Isk2, baz.Isk3,
                    biriytFiyat, isk1, isk2, isk3,
                    BazMiktar(m.SthGuid, ilkFiyat), m.Miktar,
                    BazTutar(m.SthGuid, ilkFiyat), (m.IskTutar[0], m.IskTutar[1], m.IskTutar[2])),
                // Alan logunda ad yoksa Mikro LASTUP kullanıcısı; damga uygulamanınsa null.
                MikroDegistirenAdi = degistirenlerAd.GetValueOrDefault(m.SthGuid)
                    ?? (MikroDamgasiAppinMi(m.MikroLastupT, baslik.GonderimT)
                        ? null : m.MikroLastupAdi),
                Siparisten = m.Siparisten,
                TeklifSeri = m.TeklifSeri, TeklifSira = m.TeklifSira
            });
            }
        }

        // Fiyat listesi adları: satırlardaki stok kodlarına göre eşleştirilir.
        var fiyatListeAdlari = await FiyatListeEslestirici.ToplulukAsync(
            baglanti,
            satirlar.Select(s => s.StokKod ?? "").Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
        // Rows are records, so each one is replaced with a copy that carries the list names chosen
        // from its stock code, its new and original unit price, and whether that price changed.
        for (var i = 0; i < satirlar.Count; i++)
        {
            var s = satirlar[i];
            var (yeni, eski) = ListeAdlari(
                fiyatListeAdlari.GetValueOrDefault(s.StokKod ?? ""),
                s.YeniBirimFiyat, s.OrijBirimFiyat, FiyatDegistiMi(s.OrijBirimFiyat, s.YeniBirimFiyat));
            satirlar[i] = s with { FiyatListeAdi = yeni, EskiFiyatListeAdi = eski };
        }

        // Paper, customer note, revision list and change trail are read only after the rows are
        // final, and SatirDegisimleri works on those finished rows.
        var kagit = await KagitOkuAsync(belge, baglanti, baslik.SrmrkKodu, false);
        var cariNot = await CariNotOkuAsync(baglanti, belge.Cari);

        var duzenleyenler = await RevizyonListesiAsync(baglanti, belge);
        var degistirenIzi = await DegisenKimOkuAsync(baglanti, belge);
        var degisimler = SatirDegisimleri(satirlar, degistirenIzi);
        return new GunlukFiyatDegisimBelgeDto
        {
            Seri = baslik.Seri, Sira = baslik.Sira, Tarih = baslik.Tarih,
            CariKod = baslik.CariKodu, CariUnvan = baslik.CariUnvan,
            SrmrkKodu = baslik.SrmrkKodu, SrmrkIsim = baslik.SrmrkIsim,
            Plasiyer = baslik.Plasiyer, Durum = durum,
            ToplamTutar = Math.Round(satirlar.Sum(s => s.NetTutar + s.KdvTutar), 2, MidpointRounding.AwayFromZero),
            Fiyatlanmadi = durumPasif,
            RevizyonNo = revizyonNo,
            Kagit = kagit, CariNot = cariNot,
            FiyatlayanAdi = revizyonNo.HasValue ? degistiren : baslik.FiyatlayanAdi,
            FiyatT = revizyonNo.HasValue ? degistirenZaman : baslik.FiyatT,
            // Revizyon görünümünde onaylayan / gönderen bilgisi verilmez.
            OnaylayanAdi = revizyonNo.HasValue ? null : baslik.OnaylayanAdi,
            OnayT = revizyonNo.HasValue ? null : baslik.OnayT,
            GonderenAdi = revizyonNo.HasValue ? null : baslik.GonderenAdi,
            GonderimT = revizyonNo.HasValue ? null : baslik.GonderimT,
            Duzenleyenler = revizyonNo is int rvz
                ? duzenleyenler.Where(d => d.RevizyonNo <= rvz).ToList()
                : duzenleyenler,
            Degisimler = degisimler,
            Satirlar = satirlar
        };
    }
}
