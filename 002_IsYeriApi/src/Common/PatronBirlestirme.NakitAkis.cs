/*
 * Combines the cash flow reports of several firms into one report, or passes a single firm's
 * report through unchanged. Lists from the successful firm results are grouped by key and summed,
 * and flags are combined with any or all. Period fields come from the first firm. Currency note
 * texts come from PatronNakitAkisHesabi, so firm-level notes can be recognised and rebuilt from
 * the merged totals.
 */
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common
{
    public static partial class PatronBirlestirme
    {
        // Konsolide nakit akışı: konsolide istenmemişse ve tek firma varsa aynı nesne döner.
        // Aksi halde kovalar, ay kovaları, kaynaklar, kalemler, dövizli taksitler, çevrilen
        // dövizler ve notlar birleştirilir. Açılış bakiyesi yalnız tüm firmalarda varsa toplanır.
        // Döviz kırılımları para birimi koduna göre sıralanır. Firma bazlı dövizli notlar elenir,
        // birleşik tutarlardan yeniden üretilir.
        public static PatronNakitAkisDto NakitAkis(
            IReadOnlyList<PatronFirmaSonucu<PatronNakitAkisDto>> sonuclar, string? secim,
            bool konsolide, int kalemSiniri)
        {
            // All merging below reads dolu; only the firm error list and the group-internal
            // eliminations are built from the raw sonuclar.
            var dolu = Degerler(sonuclar);
            // On this path the firm's own DTO is returned as is, so its Firma, FirmaHatalari and
            // notes are not rebuilt here.
            if (!konsolide && dolu.Count == 1) return dolu[0];
            // The first firm supplies start, end, today, breakdown and the project and centre
            // codes; with no firms these fall back to empty strings, default or null.
            var ilk = dolu.FirstOrDefault();
            // Items are sorted by due date, with the larger TL amount first on ties, before the
            // limit is applied. A limit of 2 over three items keeps the two earliest-due ones and
            // marks the list as trimmed.
            var kalemler = dolu.SelectMany(d => d.Kalemler).OrderBy(k => k.Vade)
                .ThenByDescending(k => k.TutarTl).ToList();
            // Amounts of 100 and 50 give a summed balance, while 100 and a missing value give
            // null, and null is then what NakitKovalari receives.
            decimal? acilis = dolu.Count > 0 && dolu.All(d => d.AcilisBakiyesi is not null)
                ? Y(dolu.Sum(d => d.AcilisBakiyesi!.Value)) : null;
            // Installments are grouped and ordered by currency code; amounts and counts are summed
            // directly, while the overdue, older unclosed and later parts go through Topla.
            var dovizliTaksitler = dolu.SelectMany(d => d.DovizliKrediTaksitleri)
                .GroupBy(d => d.DovizCinsi).OrderBy(g => g.Key)
                .Select(g => new PatronNakitDovizToplamiDto
                {
                    DovizCinsi = g.Key, Toplam = Y(g.Sum(d => d.Toplam)), Adet = g.Sum(d => d.Adet),
                    Gecikmis = Topla(g.Select(d => d.Gecikmis)),
                    EskiKapatilmamis = Topla(g.Select(d => d.EskiKapatilmamis)),
                    Sonra = Topla(g.Select(d => d.Sonra)),
                })
                .ToList();
            var cevrilenDovizler = dolu.SelectMany(d => d.CevrilenDovizler)
                .GroupBy(d => d.DovizCinsi).OrderBy(g => g.Key)
                .Select(g => new PatronNakitCevrilenDovizDto
                {
                    DovizCinsi = g.Key, Doviz = Y(g.Sum(d => d.Doviz)), Tl = Y(g.Sum(d => d.Tl)), Adet = g.Sum(d => d.Adet),
                })
                .ToList();
            // With no firm reporting a date, DefaultIfEmpty makes Min return default DateTime
            // instead of throwing.
            var kurTarihi = dolu.Select(d => d.DovizKuruTarihi).OfType<DateTime>().DefaultIfEmpty().Min();
            var dovizliVar = dolu.Any(d => d.DovizliKrediTaksitleri.Count > 0);
            // Each firm's currency notes are rebuilt with the same functions used for the merged
            // notes, so the exact strings can be matched ordinally and removed.
            var firmaDovizliNotlari = dolu.Select(d => PatronNakitAkisHesabi.DovizliKrediNotu(d.DovizliKrediTaksitleri))
                .Concat(dolu.Select(d => PatronNakitAkisHesabi.DovizliTlNotu(d.CevrilenDovizler, d.DovizKuruTarihi)))
                .OfType<string>().ToHashSet(StringComparer.Ordinal);
            // Remaining notes keep first-seen order without duplicates, and the merged currency
            // notes are appended afterwards, so they come last.
            var notSirali = dolu.SelectMany(d => d.Notlar).Where(n => !firmaDovizliNotlari.Contains(n))
                .Distinct(StringComparer.Ordinal).ToList();
            var dovizNotu = PatronNakitAkisHesabi.DovizliKrediNotu(dovizliTaksitler);
            if (dovizNotu is not null) notSirali.Add(dovizNotu);
            // The rate date is passed only when some firm has foreign-currency installments;
            // otherwise the note gets a null date.
            var dovizTlNotu = PatronNakitAkisHesabi.DovizliTlNotu(cevrilenDovizler, dovizliVar ? kurTarihi : null);
            if (dovizTlNotu is not null) notSirali.Add(dovizTlNotu);
            // Sources are summed per ordinal name and ordered by inflow plus outflow, largest
            // first. Mapping is reported only if every firm uses it, while trimming, out-of-scope
            // installments and TL conversion are set if any firm reports them.
            return new PatronNakitAkisDto
            {
                Firma = secim, Konsolide = konsolide,
                Baslangic = ilk?.Baslangic ?? "", Bitis = ilk?.Bitis ?? "",
                Bugun = ilk?.Bugun ?? default, Kirilim = ilk?.Kirilim ?? "",
                Giris = NakitYonu(dolu.Select(d => d.Giris)),
                Cikis = NakitYonu(dolu.Select(d => d.Cikis)),
                Kovalar = NakitKovalari(dolu.Select(d => d.Kovalar), acilis),
                AyKovalari = NakitKovalari(dolu.Select(d => d.AyKovalari), acilis),
                Kaynaklar = dolu.SelectMany(d => d.Kaynaklar)
                    .GroupBy(k => k.Kaynak, StringComparer.Ordinal)
                    .Select(g => new PatronNakitKaynakDto
                    {
                        Kaynak = g.Key, Giris = Y(g.Sum(k => k.Giris)), Cikis = Y(g.Sum(k => k.Cikis)),
                        Gecikmis = Y(g.Sum(k => k.Gecikmis)), GecikmisGiris = Y(g.Sum(k => k.GecikmisGiris)),
                        GecikmisCikis = Y(g.Sum(k => k.GecikmisCikis)), GecikmisGirisAdet = g.Sum(k => k.GecikmisGirisAdet),
                        GecikmisCikisAdet = g.Sum(k => k.GecikmisCikisAdet), Adet = g.Sum(k => k.Adet),
                    })
                    .OrderByDescending(k => k.Giris + k.Cikis).ToList(),
                Kalemler = kalemSiniri > 0 && kalemler.Count > kalemSiniri
                    ? kalemler.Take(kalemSiniri).ToList() : kalemler,
                KalemlerKirpildi = dolu.Any(d => d.KalemlerKirpildi)
                    || (kalemSiniri > 0 && kalemler.Count > kalemSiniri),
                AcilisBakiyesi = acilis,
                EslemeKullaniliyor = dolu.Count > 0 && dolu.All(d => d.EslemeKullaniliyor),
                KrediTaksitleriKapsamDisi = dolu.Any(d => d.KrediTaksitleriKapsamDisi),
                DovizliKrediTaksitleri = dovizliTaksitler,
                ProjeKod = ilk?.ProjeKod,
                MerkezKod = ilk?.MerkezKod,
                Doluluk = Doluluk(dolu.Select(d => d.Doluluk)),
                Notlar = notSirali,
                FirmaHatalari = Hatalar(sonuclar),
                GrupIciElenen = PatronGrupIci.Birlestir(sonuclar, d => d.GrupIciElenen),
                // Kırılım doğası gereği şirkete özgü — her dönem anahtarı için ilk firmanın kaydı taşınır.
                AyKaynaklari = dolu.SelectMany(d => d.AyKaynaklari)
                    .GroupBy(k => (k.Ay, k.Kaynak))
                    .OrderBy(g => g.Key.Ay, StringComparer.Ordinal).ThenBy(g => g.Key.Kaynak, StringComparer.Ordinal)
                    .Select(g => g.First()).ToList(),
                Mevcutlar = NakitMevcutlari(dolu),
                DovizliTlCevrildi = dolu.Any(d => d.DovizliTlCevrildi),
                DovizKuruTarihi = dovizliVar ? kurTarihi : null,
                CevrilenDovizler = cevrilenDovizler
            };
        }
    }
}
