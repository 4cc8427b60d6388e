/*
 * Builds one daily price-change document per header row by batching every database lookup across
 * all headers and then assembling each document from the resulting maps. Distinct invoice GUIDs,
 * customer codes, pricing ids and document dates are collected first so each bulk query runs once
 * for the whole set. Stock codes come from the fetched lines, so the price-list lookup must follow
 * the line fetch. Each header then gets its lines with price lists applied, a rounded total, a
 * paper section with prior balance and source dispatch notes, and its editors and line changes.
 */
using IsYeriApi.Application.Interfaces;
using IsYeriApi.Contracts.Irsaliye;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace IsYeriApi.Infrastructure.Repositories;

public partial class IrsaliyeFiyatlamaRepository : IIrsaliyeFiyatlamaRepository
{
    /// <summary>
    /// Returns exactly one document per header, in the same order as basliklar.
    /// </summary>
    private static async Task<IReadOnlyList<GunlukFiyatDegisimBelgeDto>> GunlukBelgeleriAsync(
        SqlConnection conn, List<GunlukBaslik> basliklar, ILogger logger)
    {
        var faturaGuidleri = basliklar.Select(b => b.FaturaGuid).Where(g => g.Length > 0).Distinct().ToList();
        var cariKodlari = basliklar.Select(b => b.Dto.CariKod ?? "").Where(c => c.Length > 0).Distinct().ToList();
        var fiyatlamaIdleri = basliklar.Select(b => b.FiyatlamaId).OfType<long>().Distinct().ToList();
        // A missing date is mapped to DateTime.MinValue only so it can be filtered out.
        var belgeTarihleri = basliklar.Select(b => b.Dto.Tarih ?? DateTime.MinValue).Where(d => d != DateTime.MinValue).Distinct().ToList();

        // Keys ignore case; if two headers share a GUID, TryAdd keeps the first header's send
        // time.
        var gonderimler = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);
        foreach (var b in basliklar)
        {
            if (b.FaturaGuid.Length > 0)
                gonderimler.TryAdd(b.FaturaGuid, b.Dto.GonderimT);
        }

        var (satirMap, fiyatlananlar) = await GunlukFiyatDegisimleriAsync(conn, faturaGuidleri, gonderimler, logger);
        var (cariler, cariNotlar) = await CariKunyeToplu(conn, cariKodlari);
        var bakiyeler = await BakiyeToplu(conn, cariKodlari);
        var bekleyenEkler = await BekleyenBakiyeEkiToplu(conn, cariKodlari);
        var belgeEtkileri = await BelgeChaEtkiToplu(conn, cariKodlari, belgeTarihleri);
        var kaynakIrsaliyeleri = await IrsaliyelerTopluAsync(faturaGuidleri, conn);
        var duzenleyenler = await RevizyonListeleriAsync(conn, fiyatlamaIdleri);
        // GUIDs that fail to parse become Guid.Empty and are dropped, so those headers get a null
        // changer list later.
        var degistirenler = await DegisenKimToplu(conn, basliklar
            .Select(b => Guid.TryParse(b.FaturaGuid, out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty)
            .ToList());

        var stokKodlari = satirMap.Values
            .SelectMany(l => l)
            .Select(s => s.StokKod ?? "")
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var listeMap = await FiyatListeEslestirici.ToplulukAsync(conn, stokKodlari);

        var sonuc = new List<GunlukFiyatDegisimBelgeDto>(basliklar.Count);
        foreach (var b in basliklar)
        {
            // A header with no fetched lines gets an empty list and a total of 0.
            var hamSatirlar = satirMap.GetValueOrDefault(b.FaturaGuid) ?? new List<GunlukFiyatDegisimSatirDto>();
            var satirlar = hamSatirlar.Select(s => SatiraListeUygula(s, listeMap)).ToList();
            // Rounds net plus VAT half away from zero, e.g. 12.345 becomes 12.35.
            var toplam = Math.Round(satirlar.Sum(s => s.NetTutar + s.KdvTutar), 2, MidpointRounding.AwayFromZero);

            var bakiye = bakiyeler.GetValueOrDefault(BakiyeAnahtar(b.Dto.CariKod, b.SrmrkKodu));
            var belgeEtkisi = belgeEtkileri.GetValueOrDefault(BelgeAnahtar(b.Dto.Seri, b.Dto.Sira, b.Dto.CariKod));
            // Pending additions are keyed by the trimmed customer code.
            var bekleyenEk = bekleyenEkler.GetValueOrDefault((b.Dto.CariKod ?? "").Trim());

            // An unknown customer falls back to an empty paper DTO; the with expression then
            // overrides balance and dispatch notes.
            var cari = cariler.GetValueOrDefault(b.Dto.CariKod ?? "") ?? new FiyatlamaKagitDto();
            var kagit = cari with
            {
                OncekiBakiye = TopluOncekiBakiye(bakiye, belgeEtkisi, bekleyenEk, b.Dto.CariKod, b.SrmrkKodu),
                Irsaliyeler = KaynakIrsaliyeSuz(kaynakIrsaliyeleri.GetValueOrDefault(b.FaturaGuid), b.Dto.Seri, b.Dto.Sira)
            };
            // A per-header due-day override replaces the customer's due text.
            if (b.VadeOverrideGun is int vadeGun)
                kagit = kagit with { Vade = VadeMetni(vadeGun), VadeOverrideGun = vadeGun };

            var belge = b.Dto with
            {
                ToplamTutar = toplam,
                Fiyatlanmadi = !fiyatlananlar.Contains(b.FaturaGuid),
                Kagit = kagit
            };
            belge.CariNot = cariNotlar.GetValueOrDefault(b.Dto.CariKod ?? "");
            belge.Duzenleyenler = b.FiyatlamaId is long fiyatlamaId
                ? duzenleyenler.GetValueOrDefault(fiyatlamaId) ?? new List<KagitDuzenleyenDto>()
                : new List<KagitDuzenleyenDto>();
            belge.Degisimler = SatirDegisimleri(satirlar,
                Guid.TryParse(b.FaturaGuid, out var faturaGuid) ? degistirenler.GetValueOrDefault(faturaGuid) : null);
            belge.Satirlar = satirlar;
            sonuc.Add(belge);
        }

        return sonuc;
    }
}
