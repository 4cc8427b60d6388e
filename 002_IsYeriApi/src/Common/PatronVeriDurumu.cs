/*
 * Builds the ordered list of plain-language data-status notes returned with the owner reports.
 * `Notlar` starts from the settings warnings and states which source the panels are drawn from. It
 * then adds notes driven by the counts in `PatronVeriSayimlari` and by each panel's state,
 * comparing accounting and commercial balances through `Ayrisiyor` and checking code fill rates
 * through `DolulukNotu`. Notes appear in the order the checks run, and all numbers and dates are
 * formatted with Turkish culture.
 */
using System.Globalization;
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common
{
    /// <summary>Patron raporlarının ortak sayımları.</summary>
    public sealed record PatronVeriSayimlari(
        DateTime? MuhasebeSonFisTarihi, int MuhasebeSatir12Ay, int CariHareket12Ay,
        int ProjeKodluHareket12Ay, int SrmKodluHareket12Ay, int DovizliHareket12Ay,
        int KrediSozlesmesi, int KrediTaksitPlaniSatiri, int FirmaKrediKarti,
        int AcikCekSenet, int MasrafKarti, int GrupKodluMasrafKarti, int Proje);

    /// <summary>Akıllı veri durumu dürüstlüğü: her yanıt, girdinin nasıl sokulduğunu ve ölçülen alanların yanında doluluğunu açık söyler.
    /// Uyarılar yalnızca gerçekten ölçülmüş bir durumdan çıkar; dürüstçe bilinmiyor diye dolgu uyarısı üretilmez.</summary>
    public static class PatronVeriDurumu
    {
        /// <summary>
        /// In accounting mode, a last slip 10 days before today gives 10 &gt; 7 and adds the
        /// staleness note; exactly 7 days adds nothing.
        /// </summary>
        public const int MuhasebeGecikmeGunu = 7;
        /// <summary>
        /// Fill ratio below which a breakdown is called meaningless, e.g. 15 coded rows out of 100
        /// gives 0.15, which triggers the note.
        /// </summary>
        public const double AnlamliDolulukOrani = 0.2;
        /// <summary>
        /// Turkish formatting uses a comma as the decimal separator and a dot for thousands, which
        /// `Para` and the percentage text rely on.
        /// </summary>
        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>
        /// Commercial-mode version of the closing note; the accounting-mode wording is built inline
        /// at the end of `Notlar`.
        /// </summary>
        internal const string TicariYeniPanelNotu =
            "Yeni panellerin kendi ölçümleri yanıtlarının içinde: belge vade takvimi ve eşleştirme kullanımı " +
            "/patron/nakit-akis, stok maliyeti ve kur /patron/stok, masraf gider/iade dengesi ve masraftan çıkarılan satış faturaları " +
            "/patron/masraf, proje gelir-giderinin fatura doluluğu ve yön çelişkileri /patron/proje yanıtında görünür.";

        /// <param name="panelNotlari">Yeni raporların (/patron/stok, /patron/nakit-akis, /patron/masraf) ölçülmüş uyarıları: panel biçimi aynı olduğu için yardımcıda üretilir.</param>
        public static IReadOnlyList<string> Notlar(
            PatronVeriSayimlari s,
            IReadOnlyList<PatronHesapPaneliDurumuDto> paneller,
            IReadOnlyList<string> ayarUyarilari,
            DateTime bugun,
            string kaynak = "muhasebe",
            IReadOnlyList<string>? panelNotlari = null)
        {
            // Ticari kaynakta panolar ve proje raporu fişlere değil ticari kayıtlara dayanır: muhasebe notları yanıltıcı olurdu.
            var ticari = kaynak == "ticari";
            // Copies the settings warnings into a new list so they come first and the caller's
            // list stays untouched.
            var notlar = new List<string>(ayarUyarilari);
            notlar.Add(ticari
                ? "Bakiye panelleri ve proje gelir-gideri ticari kayıtlardan (kasa, banka, kredi kartı, kredi sözleşmesi kartları ve faturalar) çiziliyor."
                : "Bakiye panelleri ve proje gelir-gideri muhasebe fişlerinden çiziliyor (Patron:Kaynak = muhasebe).");
            // A null last-slip date means the firm has no slips, so the staleness check is skipped
            // rather than run on a missing value.
            if (s.MuhasebeSonFisTarihi == null)
            {
                notlar.Add(ticari
                    ? "Bu firmada muhasebe fişi yok; pano ticari kayıtlardan çizildiği için bu bir eksiklik değildir."
                    : "Bu firmada muhasebe fişi yok; Patron:Kaynak = muhasebe olduğu için bakiye panelleri ve proje gelir-gideri boş kalır. Ticari kaynağa dönmek için Patron:Kaynak ayarını silin.");
            }
            else if (!ticari && (bugun.Date - s.MuhasebeSonFisTarihi.Value.Date).TotalDays > MuhasebeGecikmeGunu)
            {
                notlar.Add($"Son muhasebe fişi {Tarih(s.MuhasebeSonFisTarihi.Value)} tarihli; bakiye panelleri o tarihten sonrasını göstermez.");
            }

            foreach (var p in paneller)
            {
                // Panels count as card-based for every panel in commercial mode, but only for the
                // credit card panel in accounting mode.
                var biletKarti = ticari || p.Anahtar == "kredi_karti";
                if (p.HesapSayisi == 0)
                {
                    // Kredi kartı panosu muhasebe hesabından değil ticari karttan çizilir; aktif kartların hepsi dövizliyse TL toplamı yine boş kalır ve uyarı buna göre söylenir.
                    if (!biletKarti || p.DovizliKart == 0)
                    {
                        // For a card-based panel with foreign-currency cards, this note is
                        // suppressed, because the foreign-currency note further down already
                        // explains the empty TL total.
                        notlar.Add(biletKarti
                            ? p.Baslik + " paneli bu firmada hiçbir karta bağlanmadı: bakiyesi ya da son aylarda hareketi olan kart yok."
                            : p.Baslik + " paneli bu firmada hiçbir muhasebe hesabıyla eşleşmedi; hesap öneklerini kontrol edin.");
                    }
                }

                if (ticari)
                {
                    // The accounting balance is passed first here because `Ayrisiyor` measures its
                    // 1% threshold against its first argument, so both modes compare against the
                    // accounting figure.
                    if (p.MuhasebeBakiye is { } mb && Ayrisiyor(mb, p.Bakiye))
                    {
                        notlar.Add($"{p.Baslik}: ticari bakiye {Para(p.Bakiye)}, muhasebe fişlerindeki bakiye {Para(mb)}. " +
                            $"Pano ticari kayıtlardan çiziliyor; fark büyükse bazı hareketler yalnız muhasebeye işleniyor olabilir, Patron:Kaynak = muhasebe seçilebilir.");
                    }
                }
                else if (p.TicariBakiye is { } tb && Ayrisiyor(p.Bakiye, tb))
                {
                    notlar.Add($"{p.Baslik}: muhasebe bakiyesi {Para(p.Bakiye)}, ticari kayıtlardaki bakiye {Para(tb)}. " +
                        $"Pano muhasebeden çiziliyor; iki kaynak bu firmada aynı rakamı vermiyor.");
                }

                if (p.DovizliKart > 0)
                {
                    notlar.Add($"{p.Baslik}: {p.DovizliKart} dövizli kart TL toplamına katılmadı; ayrı listelenir.");
                }
            }

            // Without credit agreements there is no instalment schedule, and the wording tells
            // where credit debt still shows in each mode.
            if (s.KrediSozlesmesi == 0)
            {
                notlar.Add(ticari
                    ? "Mikro'nun kredi sözleşmesi modülü kullanılmıyor; kredi taksit takvimi çıkmaz. 'Banka Kredileri' paneli yalnız kredi hesabı olarak tanımlı banka kartlarını ve Patron:Ticari:KrediCariOnekleri ile verilen carileri gösterir."
                    : "Mikro'nun kredi sözleşmesi modülü kullanılmıyor; kredi taksit takvimi çıkmaz, kredi borcu yalnız muhasebe panelinde görünür.");
            }

            // Proje kodu ve sorumluluk merkezi son cari hareketlerde anlamlı dolu değilse o kırılımla rapor bu firmada çıkmaz.
            if (s.CariHareket12Ay > 0)
            {
                // A firm with no projects passes null, so `DolulukNotu` writes the "no project
                // definition" note instead of a ratio. The enclosing check keeps the total above
                // zero for the division.
                DolulukNotu(notlar, "Proje kodu", s.Proje == 0 ? null : s.ProjeKodluHareket12Ay, s.CariHareket12Ay);
                DolulukNotu(notlar, "Sorumluluk merkezi", s.SrmKodluHareket12Ay, s.CariHareket12Ay);
            }

            if (s.DovizliHareket12Ay > 0)
            {
                notlar.Add(ticari
                    ? "Son 12 ayda " + s.DovizliHareket12Ay + " dövizli hareket var (iki taraftan biri dövizli); dövizli kasa, banka ve kart bakiyeleri TL toplamına katılmaz."
                    : "Son 12 ayda " + s.DovizliHareket12Ay + " dövizli cari hareket var; pano tutarları muhasebenin ana dövizindedir.");
            }

            // This check and the next are exclusive: a firm with no expense cards gets only the
            // missing-cards note.
            if (s.MasrafKarti > 0 && s.GrupKodluMasrafKarti == 0)
            {
                notlar.Add("Masraf kartlarında grup, sınıf ya da tip kodu yok; masraf kırılımı kartın muhasebe kodu alanına göre yapılabilir.");
            }

            if (s.MasrafKarti == 0)
            {
                notlar.Add("Masraf kartı tanımlı değil; masraf raporu tek bir KARTSIZ satırı gösterir.");
            }

            // When both codes are absent, this summary note comes in addition to the 0% fill notes
            // already added above.
            if (s.Proje > 0 && s.ProjeKodluHareket12Ay == 0 && s.SrmKodluHareket12Ay == 0)
            {
                notlar.Add($"{s.Proje} proje tanımlı ama son 12 ayın hiçbir cari hareketinde proje ya da sorumluluk merkezi kodu yok; " +
                    "proje ve merkez kırılımlı raporlar PROJESİZ/MERKEZSİZ kovasına düşer.");
            }

            // Notes measured by the newer reports go after the counted notes and before the
            // closing pointer.
            if (panelNotlari != null) notlar.AddRange(panelNotlari);
            notlar.Add(ticari
                ? TicariYeniPanelNotu
                : "Yeni panellerin kendi ölçümleri yanıtlarının içinde: belge vade takvimi ve eşleştirme kullanımı " +
                    "/patron/nakit-akis, stok maliyeti ve kur /patron/stok, masraf gider/iade dengesi /patron/masraf, " +
                    "gelir-gider hesap öneklerinin tutup tutmadığı /patron/proje yanıtında görünür.");
            return notlar;
        }

        /// <summary>
        /// Both limits must be passed. With 200000 against 201500, the difference 1500 exceeds 1000
        /// but not 2000 (1%), so the result is false. With 50000 against 52000, the difference 2000
        /// exceeds both 1000 and 500, so the result is true. An accounting balance of zero flags
        /// any difference over 1000.
        /// </summary>
        internal static bool Ayrisiyor(decimal muhasebe, decimal ticari)
        {
            var fark = Math.Abs(muhasebe - ticari);
            return fark > 1000m && fark > Math.Abs(muhasebe) * 0.01m;
        }

        private static void DolulukNotu(List<string> notlar, string ad, int? dolu, int toplam)
        {
            if (dolu == null)
            {
                if (ad == "Proje kodu") notlar.Add("Proje tanımı yok; proje bazlı raporlar bu firmada çıkmaz.");
                return;
            }
            // With 15 coded rows out of 100 the ratio is 0.15, and the note reads "%15"; a ratio
            // of 0.125 is rounded to one decimal and printed as "12,5".
            var oran = (double)dolu.Value / toplam;
            if (oran < AnlamliDolulukOrani)
            {
                notlar.Add($"{ad} son 12 ayın cari hareketlerinde %{Math.Round(oran * 100, 1).ToString(Tr)} oranında dolu; bu kırılımla rapor bu hâliyle anlamlı olmaz.");
            }
        }

        /// <summary>
        /// Dates print day first, e.g. "05.03.2024".
        /// </summary>
        private static string Tarih(DateTime t) => t.ToString("dd.MM.yyyy", Tr);

        /// <summary>
        /// A value of 1234.5 prints as "1.234,50 ₺".
        /// </summary>
        private static string Para(decimal d) => d.ToString("N2", Tr) + " ₺";
    }
}
