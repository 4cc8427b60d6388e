using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>
/// Proje kârlılığı: proje kodlu gelir ve gider (muhasebe fişinden ya da ticari faturadan), proje
/// kodlu cari bakiye ve stok hareketi. Cari bakiye ve stok hareketi yalnız bilgi içindir; nete girmez.
/// Proje kodu boş satırlar "(yok)" kovasında toplanır; satır sınırını aşan projeler "(diğer)"
/// satırında birleşir.
/// </summary>
public static class PatronProjeHesabi
{
    /// <summary>
    /// BirlestirProje compares project codes with this same literal text, so the two must stay
    /// identical.
    /// </summary>
    public const string DigerKod = "(diğer)";

    /// <summary>Pano kartının üçlü serisi: gelir, gider, net.</summary>
    public static IReadOnlyList<PatronSeriAlaniDto> SeriAlanlari() =>
    [
        new() { Anahtar = "gelir", Etiket = "Gelir", Seri = 1 },
        new() { Anahtar = "gider", Etiket = "Gider", Seri = 2 },
        new() { Anahtar = "net", Etiket = "Net", Seri = 3 },
    ];

    /// <summary>Net tutarı mutlak en büyük projeler; projesiz ve "(diğer)" satırları seriye girmez.</summary>
    public static List<PatronSeriNoktasiDto> PanoSerisi(PatronProjeDto d, int sayi) =>
        d.Projeler.Where(p => !p.Kirilimsiz && p.Kod != DigerKod && (p.Gelir != 0 || p.Gider != 0))
            .OrderByDescending(p => Math.Abs(p.Net)).ThenBy(p => p.Kod, StringComparer.Ordinal)
            .Take(sayi)
            .Select(p => new PatronSeriNoktasiDto
            {
                Etiket = string.IsNullOrWhiteSpace(p.Ad) ? p.Kod : p.Ad,
                Deger = p.Gelir,
                IkinciDeger = p.Gider,
                UcuncuDeger = p.Net,
            })
            .ToList();

    /// <summary>
    /// Muhasebe kaynağı: gelir öneklerindeki hesaplar alacak, gider öneklerindekiler borç yönünde
    /// sayılır. Şirketler arası faturalar fişte ayırt edilemez; grup içi etkinse yalnız cari ve stok
    /// satırları elenir.
    /// </summary>
    public static PatronProjeDto Kur(string firmaKod, IReadOnlyList<PatronProjeTanimiHam> tanimlar,
        IReadOnlyList<PatronProjeFisiHam> fisler, IReadOnlyList<PatronProjeCariHam> cariler,
        IReadOnlyList<PatronProjeStokHam> stoklar, PatronTarihAraligi.Aralik aralik,
        IReadOnlyList<string> gelir, IReadOnlyList<string> gider, int sinir, PatronGrupIciKurali? kural)
    {
        // In non-commercial mode the per-project intra-group amounts stay null, and only
        // current-account and stock eliminations are reported.
        var h = new Hesap(firmaKod, tanimlar, kural, ticari: false);
        foreach (var f in fisler)
        {
            // Gelir öneki önce bakılır; iki listede birden geçen hesap gelir sayılır.
            bool gelirMi = Onekli(f.HesapKod, gelir);
            // Lines whose account matches neither prefix list are skipped before Sayarak, so they
            // do not count toward the fill rate.
            if (!gelirMi && !Onekli(f.HesapKod, gider)) continue;
            var s = h.Sayarak(f.ProjeKod);
            // Income takes the negated amount and expense takes it as is. For example, an entry of
            // -1,000 on an income account adds 1,000 to income, and an entry of 1,000 on an
            // expense account adds 1,000 to expense.
            if (gelirMi) s.Gelir -= f.Meblag; else s.Gider += f.Meblag;
        }
        // Current-account and stock rows go through Kova, not Sayarak, so they can add buckets but
        // never change the fill counts.
        h.CariStok(cariler, stoklar);
        return h.Sonuc(aralik, sinir, "muhasebe", "Muhasebe fişlerinin");
    }

    /// <summary>
    /// Ticari kaynak: giden fatura (63) gelir, gelen fatura (0) gider; iade eksiye döner. Hariç
    /// tutulan cinsler (ör. demirbaş) atlanır. Grup içi etkinse şirketler arası faturalar gelir ve
    /// giderden çıkarılıp projenin grup içi tutarlarına yazılır.
    /// </summary>
    public static PatronProjeDto KurTicari(string firmaKod, IReadOnlyList<PatronProjeTanimiHam> tanimlar,
        IReadOnlyList<PatronProjeFaturaHam> faturalar, IReadOnlyList<PatronProjeCariHam> cariler,
        IReadOnlyList<PatronProjeStokHam> stoklar, PatronTarihAraligi.Aralik aralik, int sinir,
        IReadOnlySet<int> haricCinsler, PatronGrupIciKurali? kural)
    {
        var h = new Hesap(firmaKod, tanimlar, kural, ticari: true);
        foreach (var f in faturalar)
        {
            // Other document types and excluded kinds are dropped before counting, so they do not
            // affect the fill rate.
            if (f.EvrakTip is not (0 or 63) || haricCinsler.Contains(f.Cinsi)) continue;
            var s = h.Sayarak(f.ProjeKod);
            // The stored sign is ignored: with Iade set, both 500 and -500 become -500; without
            // it, both become 500.
            var tutar = f.Iade ? -Math.Abs(f.KdvHaricTutar) : Math.Abs(f.KdvHaricTutar);
            bool gelirMi = f.EvrakTip == 63;
            // Intercompany invoices still count toward the fill rate, because Sayarak already ran.
            if (h.GrupIcinde(f.CariCins, f.CariKod))
            {
                if (gelirMi) { s.GrupIciGelir += tutar; h.Elenen("gelir", tutar); }
                else { s.GrupIciGider += tutar; h.Elenen("gider", tutar); }
                // GrupIcinde has already rejected a blank code. Sales count positive and purchases
                // negative per counterparty, e.g. a 1,000 sale and a 400 purchase leave 600.
                h.Satir(f.CariKod!, gelirMi ? tutar : -tutar);
                continue;
            }
            if (gelirMi) s.Gelir += tutar; else s.Gider += tutar;
        }
        h.CariStok(cariler, stoklar);
        return h.Sonuc(aralik, sinir, "ticari", "Faturaların");
    }

    /// <summary>
    /// Both sides are trimmed and the comparison is ordinal and case-sensitive. Blank prefixes in
    /// the list are skipped.
    /// </summary>
    private static bool Onekli(string kod, IReadOnlyList<string> onekler)
    {
        var k = kod.Trim();
        return onekler.Any(o => !string.IsNullOrWhiteSpace(o) && k.StartsWith(o.Trim(), StringComparison.Ordinal));
    }

    private sealed class Sepet
    {
        public decimal Gelir, Gider, CariBakiye, StokHareketTutari, GrupIciGelir, GrupIciGider;
    }

    /// <summary>Tek firmanın proje kovaları, doluluk sayaçları ve grup içi elenenleri.</summary>
    private sealed class Hesap(string firmaKod, IReadOnlyList<PatronProjeTanimiHam> tanimlar,
        PatronGrupIciKurali? kural, bool ticari)
    {
        /// <summary>
        /// Buckets ignore case, so "P1" and "p1" share one bucket under the casing seen first.
        /// </summary>
        private readonly Dictionary<string, Sepet> _kovalar = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (decimal Tutar, int Adet)> _elenen = new(StringComparer.Ordinal);
        private readonly Dictionary<string, decimal> _satirlar = new(StringComparer.OrdinalIgnoreCase);
        private int _dolu, _toplam;

        /// <summary>Gelir-gider satırını doluluğa sayar ve kovasını döndürür.</summary>
        public Sepet Sayarak(string? projeKod)
        {
            _toplam++;
            if (!PatronDoluluk.Bos(projeKod)) _dolu++;
            return Kova(projeKod);
        }

        private Sepet Kova(string? projeKod)
        {
            var kod = PatronDoluluk.Kova(projeKod);
            if (!_kovalar.TryGetValue(kod, out var s)) _kovalar[kod] = s = new Sepet();
            return s;
        }

        /// <summary>
        /// A missing counterparty kind is treated as 0. Only kind 0 with a non-blank code can
        /// qualify, and only when a rule is set. The code is trimmed before the rule check.
        /// </summary>
        public bool GrupIcinde(int? cariCins, string? cariKod) =>
            kural is not null && (cariCins ?? 0) == 0 && !string.IsNullOrWhiteSpace(cariKod) && kural.Kapsar(firmaKod, cariKod.Trim());

        public void Elenen(string anahtar, decimal tutar)
        {
            // The first elimination for a key starts from zero amount and zero count.
            var (t, a) = _elenen.GetValueOrDefault(anahtar);
            _elenen[anahtar] = (t + tutar, a + 1);
        }

        public void Satir(string cariKod, decimal tutar) =>
            _satirlar[cariKod.Trim()] = _satirlar.GetValueOrDefault(cariKod.Trim()) + tutar;

        /// <summary>Proje kodlu cari (borç artı) ve stok (giriş artı) satırları; şirketler arası olanlar elenir.</summary>
        public void CariStok(IReadOnlyList<PatronProjeCariHam> cariler, IReadOnlyList<PatronProjeStokHam> stoklar)
        {
            foreach (var c in cariler)
            {
                // Type 0 adds and any other type subtracts: 300 with type 0 gives +300, and with
                // type 1 gives -300.
                var tutar = c.Tip == 0 ? c.Meblag : -c.Meblag;
                // Eliminated current-account rows add to the totals only; they are never written
                // to the per-counterparty lines.
                if (GrupIcinde(0, c.CariKod)) { Elenen("cari_bakiye", tutar); continue; }
                Kova(c.ProjeKod).CariBakiye += tutar;
            }
            foreach (var s in stoklar)
            {
                var tutar = s.Tip == 0 ? s.Tutar : -s.Tutar;
                if (GrupIcinde(s.CariCins, s.CariKod)) { Elenen("stok_hareket", tutar); continue; }
                Kova(s.ProjeKod).StokHareketTutari += tutar;
            }
        }

        public PatronProjeDto Sonuc(PatronTarihAraligi.Aralik aralik, int sinir, string kaynak, string takipEden)
        {
            // Definitions are matched by trimmed code, ignoring case; when a code repeats, the
            // first definition wins.
            var tanim = tanimlar.GroupBy(t => t.Kod.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var Y = PatronHesapHesabi.Yuvarla;
            var kalemler = _kovalar.Select(kv =>
            {
                // A missing definition leaves status null. A cancelled one shows "iptal" whatever
                // its status code.
                var t = tanim.GetValueOrDefault(kv.Key);
                var s = kv.Value;
                return new PatronProjeKalemiDto
                {
                    FirmaKod = firmaKod,
                    Kod = kv.Key,
                    Ad = PatronDoluluk.KovaAdi(kv.Key, t?.Ad, PatronDoluluk.KirilimsizProje),
                    Durum = t is null ? null : t.Iptal ? "iptal" : t.DurumKodu?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    GrupKod = t?.GrupKod,
                    MerkezKod = t?.MerkezKod,
                    Gelir = Y(s.Gelir),
                    Gider = Y(s.Gider),
                    Net = Y(s.Gelir - s.Gider),
                    CariBakiye = Y(s.CariBakiye),
                    StokHareketTutari = Y(s.StokHareketTutari),
                    Kirilimsiz = kv.Key == PatronDoluluk.KirilimsizKod,
                    GrupIciGelir = ticari && kural is not null ? Y(s.GrupIciGelir) : null,
                    GrupIciGider = ticari && kural is not null ? Y(s.GrupIciGider) : null,
                };
            }).ToList();

            // Sınır yalnız gelir ya da gideri olan satırlara uygulanır; kalanlar ve sıfırlar "(diğer)"de toplanır.
            var anlamli = kalemler.Where(k => k.Gelir != 0 || k.Gider != 0).ToList();
            // A limit of zero or less keeps every row. Below the limit, rows with no income and no
            // expense are kept as they are.
            if (sinir > 0 && anlamli.Count > sinir)
            {
                // Ranking by absolute net puts large losses alongside large profits. Display order
                // afterwards is by income.
                var sirali = anlamli.OrderByDescending(k => Math.Abs(k.Gelir - k.Gider))
                    .ThenBy(k => k.Kod, StringComparer.Ordinal).ToList();
                // The overflow row takes every row with no income and no expense, which may still
                // carry current-account or stock amounts, plus the rows past the limit. For
                // example, with 12 meaningful rows and a limit of 10, the two weakest go here.
                var kesilen = kalemler.Where(k => k.Gelir == 0 && k.Gider == 0).Concat(sirali.Skip(sinir)).ToList();
                kalemler = sirali.Take(sinir).ToList();
                kalemler.Add(new PatronProjeKalemiDto
                {
                    FirmaKod = firmaKod,
                    Kod = DigerKod,
                    Ad = "DİĞER",
                    Gelir = Y(kesilen.Sum(k => k.Gelir)),
                    Gider = Y(kesilen.Sum(k => k.Gider)),
                    Net = Y(kesilen.Sum(k => k.Net)),
                    CariBakiye = Y(kesilen.Sum(k => k.CariBakiye)),
                    StokHareketTutari = Y(kesilen.Sum(k => k.StokHareketTutari)),
                    GrupIciGelir = ticari && kural is not null ? Y(kesilen.Sum(k => k.GrupIciGelir ?? 0)) : null,
                    GrupIciGider = ticari && kural is not null ? Y(kesilen.Sum(k => k.GrupIciGider ?? 0)) : null,
                });
            }

            return new PatronProjeDto
            {
                Firma = firmaKod,
                Baslangic = aralik.BaslangicMetni,
                Bitis = aralik.BitisMetni,
                Projeler = kalemler
                    .OrderBy(k => k.Kirilimsiz || k.Kod == DigerKod ? 1 : 0)
                    .ThenByDescending(k => k.Gelir)
                    .ThenBy(k => k.Kod, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                Doluluk = [PatronDoluluk.Olc("proje", "Proje kodu", _dolu, _toplam, takipEden)],
                Kaynak = kaynak,
                GrupIciElenen = kural is null ? null : GrupIci(),
            };
        }

        private PatronGrupIciDto GrupIci()
        {
            PatronGrupIciKalemiDto K(string anahtar, string etiket)
            {
                var (t, a) = _elenen.GetValueOrDefault(anahtar);
                return PatronGrupIci.Kalem(anahtar, etiket, t, a);
            }

            var kalemler = new List<PatronGrupIciKalemiDto>();
            // Income and expense eliminations are only recorded by KurTicari, so they are listed
            // only in commercial mode.
            if (ticari)
            {
                kalemler.Add(K("gelir", "Şirketler arası satış faturası (KDV hariç)"));
                kalemler.Add(K("gider", "Şirketler arası alış faturası (KDV hariç)"));
            }
            // Current-account and stock items are always listed, with zero amount and zero count
            // when nothing was eliminated.
            kalemler.Add(K("cari_bakiye", "Şirketler arası proje cari hareketi"));
            kalemler.Add(K("stok_hareket", "Şirketler arası proje stok hareketi"));
            // GrupIci is only called when a rule exists. Counterparties whose sales and purchases
            // cancel to zero are left out of the lines.
            return new PatronGrupIciDto
            {
                Onekler = kural!.Gorunum(),
                Kalemler = kalemler,
                Satirlar = _satirlar.Where(kv => kv.Value != 0)
                    .OrderByDescending(kv => Math.Abs(kv.Value)).ThenBy(kv => kv.Key, StringComparer.Ordinal)
                    .Select(kv => new PatronGrupIciSatiriDto { FirmaKod = firmaKod, Kod = kv.Key, Tutar = PatronHesapHesabi.Yuvarla(kv.Value) })
                    .ToList(),
                // Karşı taraflar konsolidede toplanınca grup içi gelir grup içi gidere eşit olmalı.
                Fark = ticari ? PatronHesapHesabi.Yuvarla(_elenen.GetValueOrDefault("gelir").Tutar - _elenen.GetValueOrDefault("gider").Tutar) : null,
                Notlar = ticari ? [] : [PatronGrupIci.ProjeMuhasebeNotu],
            };
        }
    }
}
