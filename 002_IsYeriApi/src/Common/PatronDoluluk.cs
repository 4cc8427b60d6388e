namespace IsYeriApi.Common;

using System.Globalization;
using IsYeriApi.Contracts.Patron;

/// <summary>
/// Patron raporunun kırılım doluluk denetimi. Her kırılım için hareketlerin kaçında ilgili alanın
/// dolu olduğunu ölçer ve az dolu kırılımın eksiksizmiş gibi görünmemesi için açıklayıcı bir not üretir.
/// </summary>
public static class PatronDoluluk
{
    /// <summary>
    /// Casing and number formatting use Turkish rules, so the dotted and dotless i letters change
    /// case correctly and percentages print with a comma decimal separator.
    /// </summary>
    static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Hareketlerin bu oranından azında doluluk rapor anlamlı sayılmaz (%20).</summary>
    public const double AnlamliOran = 0.2;

    /// <summary>Bir kırılımın boş kaldığı hareketlerin konulduğu "kodu olmayanlar" kovası;
    /// her kırılımda aynı başlıkla kullanılır.</summary>
    public const string KirilimsizKod = "(yok)";

    /// <summary>Grup kodu olmayan cari/stok hareketlerinin toplandığı kova adı.</summary>
    public const string KirilimsizGrup = "GRUPSUZ";

    /// <summary>Kartı olmayan hareketlerin kova adı.</summary>
    public const string KirilimsizKart = "KARTSIZ";

    /// <summary>Projesi olmayan hareketlerin kova adı.</summary>
    public const string KirilimsizProje = "PROJESİZ";

    /// <summary>Masraf merkezi olmayan hareketlerin kova adı.</summary>
    public const string KirilimsizMerkez = "MERKEZSİZ";

    /// <summary>Bir kırılımın doluluk özetini üretir. <paramref name="donem"/> verilirse ("Şubat
    /// 2026" gibi), not cümlesi bu dönemi önek olarak alır.</summary>
    public static PatronKirilimDolulukDto Olc(string alan, string etiket, int dolu, int toplam, string? donem = null)
    {
        // A zero or negative total would divide by zero, so the result is an empty, non-meaningful
        // summary with zero counts whatever dolu was.
        if (toplam <= 0)
        {
            // Hiç hareket yoksa oran ölçülemez.
            return new PatronKirilimDolulukDto
            {
                Alan = alan, Etiket = etiket, Donem = donem,
                Dolu = 0, Toplam = 0, Oran = 0, Anlamli = false,
                Not = Cumle(donem, "bu dönemde hiç hareket yok; kırılım ölçülemedi."),
            };
        }

        // Example: 3 filled out of 20 gives 0.15, below 0.2, so the breakdown is flagged as not
        // meaningful and the note shows 15.
        double oran = (double)dolu / toplam;
        // The bound is inclusive: exactly 20% filled still counts as meaningful.
        bool anlamli = oran >= AnlamliOran;
        string yuzde = Yuzde(oran);
        // Three notes: meaningful, none filled, or only partly filled; a zero count gets a wording
        // without any percentage.
        string not = anlamli
            ? Cumle(donem, $"hareketlerin %{yuzde} oranında {Kucuk(etiket)} var.")
            : dolu == 0
                ? Cumle(donem, "hiçbir harekette " + Kucuk(etiket) + " yok; bu kırılımla rapor anlamlı olmaz.")
                : Cumle(donem, $"hareketlerin yalnızca %{yuzde} oranında {Kucuk(etiket)} var; bu kırılımla rapor anlamlı olmaz.");

        // Oran is rounded to four places for the client, while the meaningful decision above used
        // the unrounded value.
        return new PatronKirilimDolulukDto
        {
            Alan = alan, Etiket = etiket, Donem = donem,
            Dolu = dolu, Toplam = toplam, Oran = System.Math.Round(oran, 4), Anlamli = anlamli,
            Not = not
        };
    }

    /// <summary>Bir grup/kart/proje/stok/kod anahtarı "boş" kovasına düşer mi? Null, boş ve yalnızca
    /// boşluktan oluşan değerler boş sayılır.</summary>
    public static bool Bos(string? deger) => string.IsNullOrWhiteSpace(deger);

    /// <summary>Bir kırılım anahtarını (kart/proje/merkez/depo/cari kodu) kovaya bağlar. Kodu olan
    /// kendi kırpılmış değerle, olmayan ortak <see cref="KirilimsizKod"/> ile.</summary>
    public static string Kova(string? kod) => Bos(kod) ? KirilimsizKod : kod!.Trim();

    /// <summary>Bir kovanın görünen adı: "(yok)" kovası verilen "kodu olmayanlar" adına (genelde
    /// <see cref="KirilimsizKart"/>, <see cref="KirilimsizProje"/> ya da <see cref="KirilimsizMerkez"/>),
    /// diğerleri kendi adı ya da adı yoksa koduyla.</summary>
    public static string KovaAdi(string kod, string? ad, string kirilimsizAd) =>
        kod == KirilimsizKod ? kirilimsizAd : (string.IsNullOrWhiteSpace(ad) ? kod : ad!.Trim());

    /// <summary>
    /// One decimal place: 0.12345 becomes 12.3, written as "12,3" under Turkish culture.
    /// </summary>
    static string Yuzde(double oran) => System.Math.Round(oran * 100, 1).ToString(Tr);

    // Etiket zaten tam bir ad ("Kart kodu", "Cari hesap"); not cümlesinde ilk harfi küçültülür.
    // Dönem yoksa cümlenin ilk harfi büyütülür; dönem varsa cümlenin başına eklenir.
    static string Cumle(string? donem, string govde) =>
        string.IsNullOrWhiteSpace(donem) ? char.ToUpper(govde[0], Tr) + govde[1..] : donem.TrimEnd() + " " + govde;

    /// <summary>
    /// An empty label is returned unchanged, because indexing its first character would throw.
    /// </summary>
    static string Kucuk(string etiket) => etiket.Length == 0 ? etiket : char.ToLower(etiket[0], Tr) + etiket[1..];
}
