using System.Globalization;
using System.Text;
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

/// <summary>
/// Hesap panelindeki banka kartlarını, kartın adından okunan banka kimliğine göre
/// gruplayan, firmalar arası birleştiren ve bakiye serilerini üreten yardımcılar.
/// </summary>
public static class PatronBankaDokumu
{
    public const string ToplamSerisi = "toplam";

    /// <summary>
    /// Türkçe kültürlü büyük harf dönüşümü için paylaşılan kültür.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// "ZIRAAT BANKASI ANONİM ŞİRKETİ TAŞDELEN ŞUBE" gibi bir kart adından banka
    /// kimliğini çıkarır; şube adı ve şirket ekleri atılır. Eşlemelerden biri adla
    /// eşleşirse onun adı kullanılır. <c>ad</c> YOKSA <c>kod</c>'a düşülür,
    /// o da yoksa "(adsiz)" kimliği döner.
    /// </summary>
    public static BankaKimligi Kimlik(
        string? kartAdi, string? kartKodu, IReadOnlyDictionary<string, string>? eslemeler = null)
    {
        // A name made only of spaces counts as absent, so the code is used instead.
        var ham = kartAdi?.Trim();
        var kaynak = ham is { Length: > 0 } ? ham : kartKodu?.Trim();
        if (string.IsNullOrWhiteSpace(kaynak))
            return new("(adsiz)", "Adsız banka");
        var sozcukler = Sozcukler(kaynak);
        var basAd = string.Join(' ', sozcukler.Select(Katla));
        // Eşlemeler: eşleme yazısının sözcükleri kart adında geçiyorsa o kart o bankadır;
        // uzun yazılar önce denenir.
        if (eslemeler != null)
        {
            // Longer mapping texts are tried first, so a more specific mapping wins over a shorter
            // one that is also contained in the name.
            foreach (var (yazi, ad) in eslemeler.OrderByDescending(e => e.Key.Length))
            {
                // The mapping text is normalized the same way as the card name, so accents, dots,
                // company suffixes and branch names cannot stop a match.
                var yaziKelimeleri = string.Join(' ', Sozcukler(yazi).Select(Katla));
                if (yaziKelimeleri.Length == 0 || string.IsNullOrWhiteSpace(ad)) continue;
                // This is a substring test on the folded text, not a whole-word test, so a short
                // mapping can also match inside a longer word.
                if (!basAd.Contains(yaziKelimeleri, StringComparison.Ordinal)) continue;
                var tamAd = ad.Trim().ToUpper(Tr);
                return new(Katla(tamAd), tamAd);
            }
        }
        // Every word was filtered out, for example a name made only of suffixes or numbers. The
        // whole uppercased text then becomes the identity, so such cards are not all merged under
        // one empty key.
        if (sozcukler.Count == 0)
        {
            var eskiAd = ham is { Length: > 0 } ? ham.ToUpper(Tr) : kaynak.ToUpper(Tr);
            return new(Katla(eskiAd), eskiAd);
        }
        // The key is the folded form used for grouping, and the name keeps the Turkish letters for
        // display.
        return new(string.Join(' ', sozcukler.Select(Katla)), string.Join(' ', sozcukler));
    }

    /// <summary>
    /// Adı büyük harfe çevirip sözcüklere ayırır; noktalar silinir, harf ve rakam
    /// dışındaki karakterler ayraç sayılır. Şube sözcüğüne gelindiğinde ondan önceki
    /// şube adı atılır ve durulur; şirket ekleri ile rakam içeren sözcükler atlanır.
    /// </summary>
    internal static List<string> Sozcukler(string ad)
    {
        var temiz = new StringBuilder(ad.Length);
        foreach (var c in ad.ToUpper(Tr))
        {
            // Dots are dropped rather than turned into separators, so "A.Ş." becomes "AŞ", which
            // folds to "AS" and is discarded as a company suffix.
            if (c == '.') continue;
            temiz.Append(char.IsLetterOrDigit(c) ? c : ' ');
        }
        var sozcukler = new List<string>();
        foreach (var sozcuk in temiz.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var anahtar = Katla(sozcuk);
            // A branch word ends the bank name, and the word just before it is taken as the
            // branch's own name. Example: "ZIRAAT BANKASI TAŞDELEN ŞUBE" keeps "ZIRAAT BANKASI".
            // If only one word is left, it is kept so the bank name is never emptied.
            if (SubeSozcukleri.Contains(anahtar))
            {
                if (sozcukler.Count > 1)
                    sozcukler.RemoveAt(sozcukler.Count - 1);
                break;
            }
            if (AtilanSozcukler.Contains(anahtar)) continue;
            // Words containing digits, such as account or branch numbers, are skipped.
            if (!sozcuk.Any(char.IsDigit))
                sozcukler.Add(sozcuk);
        }
        return sozcukler;
    }

    /// <summary>Türkçe harfleri İngilizce muadilleriyle değiştirip büyük harfe
    /// çevirerek karşılaştırma anahtarı üretir.</summary>
    internal static string Katla(string s)
    {
        var hedef = new StringBuilder(s.Length);
        foreach (var c in s)
            hedef.Append(c switch
            {
                'Ç' or 'ç' => 'C',
                'Ğ' or 'ğ' => 'G',
                'I' or 'i' or 'İ' or 'ı' => 'I',
                'Ö' or 'ö' => 'O',
                'Ş' or 'ş' => 'S',
                'Ü' or 'ü' => 'U',
                _ => char.ToUpperInvariant(c)
            });
        return hedef.ToString();
    }

    private static readonly HashSet<string> AtilanSozcukler = new(StringComparer.Ordinal)
    {
        "AS", "TAS", "TC", "TAO", "A", "S", "T", "O", "ANONIM", "SIRKETI", "SIRKET", "LTD", "STI",
        "TL", "TRY", "VADESIZ", "MEVDUAT", "HESABI", "HESAP", "HSP"
    };

    private static readonly HashSet<string> SubeSozcukleri = new(StringComparer.Ordinal)
    {
        "SUBE", "SUBESI"
    };

    /// <summary>
    /// Banka türündeki hesap kartlarını banka kimliğine göre gruplar; her banka için
    /// toplam bakiye, hesap sayısı, firma dağılımı ve kartlar hesaplanır.
    /// </summary>
    public static IReadOnlyList<PatronBankaDto> Bankalar(
        IEnumerable<PatronHesapDto> hesaplar, IReadOnlyDictionary<string, string>? eslemeler)
    {
        var kimlikler = new Dictionary<string, List<(PatronHesapDto, BankaKimligi)>>(StringComparer.Ordinal);
        foreach (var h in hesaplar)
        {
            // Only cards whose type is exactly "banka" are grouped; the comparison is
            // case-sensitive.
            if (!string.Equals(h.KartTuru, "banka", StringComparison.Ordinal)) continue;
            var k = Kimlik(h.Ad, h.Kod, eslemeler);
            if (!kimlikler.TryGetValue(k.Anahtar, out var grup))
                kimlikler[k.Anahtar] = grup = [];
            grup.Add((h, k));
        }
        return kimlikler
            .Select(p =>
            {
                var g = p.Value;
                // The display name comes from the card with the largest absolute balance. On a
                // tie, the earlier card in the input wins, because the sort is stable.
                var baskin = g.OrderByDescending(x => Math.Abs(x.Item1.Bakiye)).First();
                return new PatronBankaDto
                {
                    Anahtar = p.Key,
                    Ad = baskin.Item2.Ad,
                    Toplam = PatronHesapHesabi.Yuvarla(g.Sum(x => x.Item1.Bakiye)),
                    HesapSayisi = g.Count,
                    FirmaDegerleri = g
                        .GroupBy(x => x.Item1.FirmaKod, StringComparer.OrdinalIgnoreCase)
                        .Select(f => new PatronFirmaDegeriDto
                        {
                            FirmaKod = f.Key,
                            Tutar = PatronHesapHesabi.Yuvarla(f.Sum(x => x.Item1.Bakiye))
                        })
                        .OrderBy(f => f.FirmaKod, StringComparer.Ordinal)
                        .ToList(),
                    Kartlar = g
                        .OrderByDescending(x => Math.Abs(x.Item1.Bakiye))
                        .ThenBy(x => x.Item1.FirmaKod)
                        .ThenBy(x => x.Item1.Kod)
                        .Select(x => new PatronBankaKartiDto
                        {
                            FirmaKod = x.Item1.FirmaKod,
                            Kod = x.Item1.Kod,
                            Ad = x.Item1.Ad,
                            Bakiye = x.Item1.Bakiye
                        })
                        .ToList()
                };
            })
            .OrderByDescending(b => Math.Abs(b.Toplam))
            .ThenBy(b => b.Ad, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Birleşik panelde AYNI banka birden çok firmanın listesinde bulunabilir; toplam
    /// ve firma dağılımı firmalar arası TOPLANIR.
    /// </summary>
    public static IReadOnlyList<PatronBankaDto> Birlestir(
        IEnumerable<IReadOnlyList<PatronBankaDto>> firmalar) =>
        firmalar.SelectMany(x => x).GroupBy(b => b.Anahtar, StringComparer.Ordinal)
            .Select(g =>
            {
                // As in Bankalar, the bank with the largest absolute total supplies the display
                // name.
                var ilk = g.OrderByDescending(b => Math.Abs(b.Toplam)).First();
                return new PatronBankaDto
                {
                    Anahtar = g.Key,
                    Ad = ilk.Ad,
                    Toplam = PatronHesapHesabi.Yuvarla(g.Sum(x => x.Toplam)),
                    HesapSayisi = g.Sum(x => x.HesapSayisi),
                    FirmaDegerleri = g.SelectMany(x => x.FirmaDegerleri)
                        .GroupBy(f => f.FirmaKod, StringComparer.OrdinalIgnoreCase)
                        .Select(f => new PatronFirmaDegeriDto
                        {
                            FirmaKod = f.Key,
                            Tutar = PatronHesapHesabi.Yuvarla(f.Sum(x => x.Tutar))
                        })
                        .OrderBy(f => f.FirmaKod, StringComparer.Ordinal)
                        .ToList(),
                    Kartlar = g.SelectMany(x => x.Kartlar)
                        .OrderByDescending(k => Math.Abs(k.Bakiye))
                        .ThenBy(k => k.FirmaKod)
                        .ThenBy(k => k.Kod)
                        .ToList()
                };
            })
            .OrderByDescending(b => Math.Abs(b.Toplam))
            .ThenBy(b => b.Ad, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Dönem akışından BAKİYE SERİSİ: en yeni ayın SONU güncel toplamdır; her eski ayın
    /// sonu, sonraki ayın net hareketi geri alınarak çıkarılır. Akış boşsa null döner.
    /// </summary>
    public static PatronBakiyeSerisiDto? BakiyeSerisi(
        string anahtar, decimal toplam, IReadOnlyList<PatronAkisAyiDto> akis)
    {
        if (akis.Count == 0) return null;
        // Months are sorted as strings, so the month text must sort ordinally in date order.
        var eskiden = akis.OrderBy(a => a.Ay, StringComparer.Ordinal).ToList();
        var bakiye = new PatronBakiyeNoktasiDto[eskiden.Count];
        // Walks backwards from the current total. Example: total 100, with net 10 for the first
        // month and 30 for the second, gives a second month-end of 100 and a first month-end of
        // 70. The oldest month's net is subtracted last and appears in no point.
        var o = toplam;
        for (var i = eskiden.Count - 1; i >= 0; i--)
        {
            bakiye[i] = new PatronBakiyeNoktasiDto
            {
                Ay = eskiden[i].Ay,
                Bakiye = PatronHesapHesabi.Yuvarla(o)
            };
            o -= eskiden[i].Net;
        }
        return new PatronBakiyeSerisiDto { Anahtar = anahtar, Noktalar = bakiye };
    }

    /// <summary>
    /// Firmaların bakiye serilerini (toplam serisi hariç) birleştirir ve her ay için
    /// tüm serilerin toplamından oluşan toplam serisini sona ekler.
    /// </summary>
    public static IReadOnlyList<PatronBakiyeSerisiDto> BakiyeSerileri(
        IReadOnlyList<PatronHesapPaneliDto> firmalar)
    {
        var seriler = firmalar
            .SelectMany(f => f.BakiyeSeriler.Where(s => !string.Equals(s.Anahtar, ToplamSerisi, StringComparison.Ordinal)))
            .ToList();
        if (seriler.Count == 0) return [];
        var aylar = seriler.SelectMany(s => s.Noktalar.Select(n => n.Ay)).Distinct(StringComparer.Ordinal)
            .OrderBy(a => a, StringComparer.Ordinal).ToList();
        var noktalar = aylar.Select(ay => new PatronBakiyeNoktasiDto
        {
            Ay = ay,
            Bakiye = PatronHesapHesabi.Yuvarla(seriler.Sum(s => s.Noktalar.FirstOrDefault(n => n.Ay == ay)?.Bakiye ?? 0m))
        }).ToList();
        var donen = seriler.OrderBy(s => s.Anahtar, StringComparer.Ordinal).ToList();
        // The total series always comes last, after the series sorted by key.
        donen.Add(new PatronBakiyeSerisiDto { Anahtar = ToplamSerisi, Noktalar = noktalar });
        return donen;
    }

    public readonly record struct BankaKimligi(string Anahtar, string Ad);
}
