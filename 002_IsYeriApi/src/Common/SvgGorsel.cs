/*
 * Decides whether uploaded SVG bytes may be embedded in a generated document, and extracts the
 * drawing's width, height and whether it contains text. Dogrula decodes the bytes with Metin and
 * then runs three stages in order, stopping at the first failure: KabaSuzgec searches the raw text
 * for substrings, Coz streams the XML and checks each element and attribute, and
 * BelgeUreticisiAcabilir asks QuestPDF's SvgImage.FromText to load the text. While streaming, Coz
 * records a flat list of elements, each linked to its parent index, plus a map from id to element.
 * AcilimSinirIcinde uses these to bound how many elements <use> references would expand to. Uyari
 * and both Olculer overloads reuse Coz but discard its error message, so a rejected SVG yields
 * null.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace IsYeriApi.Common;

/// <summary>
/// Belgelere gömülen SVG çizimlerinin doğrulanması. Karar tek noktada verilir ve şu üçlüye dayanır:
///   1. Kaba süzgeç: DOCTYPE iç tanımı, çalıştırılabilir/dış kaynaklı içerik ve olay işleyicileri metin üzerinde aranır.
///   2. Ayrıştırma: öğe ve öznitelikler tek tek denetlenir, kökten ölçüler (width/height ya da viewBox) çıkarılır,
///      &lt;use&gt; açılımının toplam boyutu sınırlanır.
///   3. Belge üreticisi (SvgImage.FromText) dosyayı gerçekten açabiliyor mu, denenir.
/// </summary>
public static class SvgGorsel
{
    /// <summary>En fazla bu derinlikte iç içe öğe; daha fazlası reddedilir.</summary>
    public const int AzamiDerinlik = 128;

    /// <summary>Bir SVG'de izin verilen en fazla öğe sayısı.</summary>
    public const int AzamiEleman = 20000;

    /// <summary>&lt;use&gt; başvuruları açıldığında çizilecek en fazla öğe sayısı.</summary>
    public const long AzamiIslenecekOge = 100_000;
    /// <summary>SVG yazı öğesi içerdiğinde verilen uyarı.</summary>
    public const string MetinUyarisi = "SVG yazı (<text>) içeriyor: belgede sunucudaki yazı tipiyle çizilir ve tasarımdakinden FARKLI görünebilir. Tasarım programında yazıyı eğriye çevirip (Create Outlines / Convert to paths) yeniden dışa aktarın.";

    /// <summary>
    /// Names are compared against XmlReader's LocalName, which drops any namespace prefix, so a
    /// prefixed element such as svg:script is also caught.
    /// </summary>
    private static readonly HashSet<string> YasakOgeler = new(StringComparer.OrdinalIgnoreCase)
    {
        // Çalıştırılabilir ya da dış kaynaklı içerik taşıyan öğeler.
        "script", "foreignObject", "iframe", "embed", "object", "audio", "video", "handler", "listener"
    };
    /// <summary>
    /// Any of these elements sets MetinVar, which makes Uyari add the outline warning; the elements
    /// themselves are accepted.
    /// </summary>
    private static readonly HashSet<string> MetinOgeleri = new(StringComparer.OrdinalIgnoreCase) { "text", "tspan", "textPath" };
    /// <summary>href değeri olarak kabul edilen gömülü raster görsel önekleri.</summary>
    private static readonly string[] GomuluRasterOnekleri = { "data:image/png;base64,", "data:image/jpeg;base64,", "data:image/jpg;base64,", "data:image/webp;base64," };
    /// <summary>
    /// Group 1 is a signed decimal with an optional exponent, and group 2 is an optional unit,
    /// which is empty when absent; for example "210mm" gives ("210", "mm"), " 12 px " also matches,
    /// and "auto" fails.
    /// </summary>
    private static readonly Regex UzunlukDeseni = new(@"^\s*([+-]?(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?)\s*(px|pt|pc|mm|cm|in|em|ex|%)?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Ordinal comparison is enough because Uzunluk lowercases the unit; only these units trigger
    /// the mixed-unit rejection in Oran.
    /// </summary>
    private static readonly HashSet<string> MutlakBirimler = new(StringComparer.Ordinal) { "pt", "pc", "mm", "cm", "in" };

    /// <summary>
    /// For instances built by Coz, both En and Boy are positive, because Oran rejects zero or
    /// negative width and height and ViewBox rejects non-positive sizes.
    /// </summary>
    public sealed record Kunye(float En, float Boy, bool MetinVar)
    {
        /// <summary>
        /// For example, 210 by 297 gives about 0.707.
        /// </summary>
        public float Oran => En / Boy;
    }

    /// <summary>
    /// Ebeveyn is the list index of the nearest open ancestor, or -1 for the root; Hedef holds the
    /// trimmed href only on &lt;use&gt; elements.
    /// </summary>
    private sealed record Oge(string Ad, int Ebeveyn, string? Hedef);

    /// <summary>Veri gömülebilir bir SVG mi? Değilse nedeni hata'ya yazılır.</summary>
    public static bool Dogrula(ReadOnlySpan<byte> veri, out string? hata)
    {
        // The rendering attempt runs only on text that has already passed both the substring
        // filter and the parse.
        var metin = Metin(veri);
        if (!KabaSuzgec(metin, out hata))
            return false;
        // A null result means Coz has rejected the SVG and has already written the reason to hata.
        if (Coz(metin, out hata) is null)
            return false;
        return BelgeUreticisiAcabilir(metin, out hata);
    }

    /// <summary>
    /// Returns null both for an SVG that Coz rejects and for one with nothing to warn about.
    /// </summary>
    public static string? Uyari(ReadOnlySpan<byte> veri)
    {
        // The parse error is discarded here; only an SVG that parses successfully can produce
        // warnings.
        var kunye = Coz(Metin(veri), out _);
        if (kunye is null) return null;
        var hata = new List<string>(2);
        // The aspect-ratio warning, if any, comes first and the text warning second; they are
        // joined with a single space.
        if (RasterGorsel.OranUyarisi(kunye.En, kunye.Boy) is { } oranUyarisi)
            hata.Add(oranUyarisi);
        if (kunye.MetinVar)
            hata.Add(MetinUyarisi);
        return hata.Count != 0 ? string.Join(" ", hata) : null;
    }

    public static Kunye? Olculer(string tamYol)
    {
        // Only I/O and permission failures become null; any other exception from reading the file
        // propagates.
        try { return Coz(File.ReadAllText(tamYol), out _); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public static Kunye? Olculer(ReadOnlySpan<byte> veri) => Coz(Metin(veri), out _);

    public static string Metin(ReadOnlySpan<byte> veri)
    {
        // The span is copied into an array so that it can back a MemoryStream; the decoder
        // defaults to UTF-8, but a byte order mark switches it to the marked encoding, such as
        // UTF-16.
        using var okuyucu = new StreamReader(new MemoryStream(veri.ToArray()), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return okuyucu.ReadToEnd();
    }

    /// <summary>Ayrıştırmadan önce metin üzerinde yapılan kaba güvenlik denetimi.</summary>
    public static bool KabaSuzgec(string metin, out string? hata)
    {
        hata = null;
        // This only checks that "<svg" appears somewhere in the text, in any case; Coz checks that
        // it really is the root element.
        if (!metin.Contains("<svg", StringComparison.OrdinalIgnoreCase))
        {
            hata = "Dosya SVG değil (<svg> kökü yok).";
            return false;
        }
        // DOCTYPE'taki iç tanım (entity bildirimleri) belge üreticisinin açamadığı bir yapı: doğrudan reddediliyor.
        var kucuk = metin.ToLowerInvariant();
        // Lowercasing once lets every later Ordinal search here act case-insensitively.
        var dt = kucuk.IndexOf("<!doctype", StringComparison.Ordinal);
        if (dt >= 0)
        {
            // A '[' counts as an internal subset only if it comes before the first '>' after the
            // DOCTYPE, or if no '>' follows it; "<!DOCTYPE svg PUBLIC … >" passes, while
            // "<!DOCTYPE svg [ <!ENTITY …" is rejected.
            var dtKapanis = kucuk.IndexOf('>', dt);
            var ic = kucuk.IndexOf('[', dt);
            if (ic >= 0 && (dtKapanis < 0 || ic < dtKapanis))
            {
                hata = "SVG'nin DOCTYPE'ı iç tanım ([ <!ENTITY … ]) taşıyor ve belge üreticisi bu yapıyı açamıyor. Illustrator'da Dosya > Dışa Aktar > SVG ile (ya da 'Illustrator düzenleme yeteneklerini koru' kapalıyken) yeniden kaydedin.";
                return false;
            }
        }
        foreach (var y in new[] { "<script", "javascript:", "<foreignobject", "<iframe", "<embed", "<object", "href=\"http", "href='http", "<?xml-stylesheet" })
        {
            if (kucuk.Contains(y, StringComparison.Ordinal))
            {
                hata = $"SVG çalıştırılabilir/dış kaynaklı içerik taşıyor ({y}). Temiz bir dışa aktarım kullanın.";
                return false;
            }
        }
        // This catches a handler name only when '=' follows it directly; Coz separately rejects
        // any attribute whose name starts with "on", whatever the spacing.
        foreach (var o in new[] { "onload", "onclick", "onmouseover", "onerror", "onbegin", "onanimation" })
        {
            if (kucuk.Contains(o + "=", StringComparison.Ordinal))
            {
                hata = $"SVG olay işleyicisi taşıyor ({o}). Temiz bir dışa aktarım kullanın.";
                return false;
            }
        }
        return true;
    }

    /// <summary>SVG'yi ayrıştırıp ölçülerini çıkarır. Yasak öğe/öznitelik, dış başvuru, aşırı derinlik ya da öğe sayısı, bozuk XML veya eksik ölçüde null döner ve nedeni hata'ya yazar.</summary>
    public static Kunye? Coz(string metin, out string? hata)
    {
        hata = null;
        // DtdProcessing.Ignore skips the DOCTYPE without expanding entities, and a null
        // XmlResolver stops any external fetch; comment and whitespace nodes are not reported at
        // all.
        var ayar = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreComments = true, IgnoreWhitespace = true };
        var ogeler = new List<Oge>();
        var yigin = new Stack<int>();
        // TryAdd keeps the first element that declares an id, so a later duplicate cannot redirect
        // <use> targets.
        var kimlikler = new Dictionary<string, int>(StringComparer.Ordinal); // İlk tanım kazanır (DOM'daki getElementById ile aynı).
        string? genislik = null, yukseklik = null, viewBox = null;
        var metinVar = false; // <text>/<tspan>/<textPath>: kabul ediliyor, ama uyarı veriliyor.
        try
        {
            using var arac = XmlReader.Create(new StringReader(metin), ayar);
            while (arac.Read())
            {
                switch (arac.NodeType)
                {
                    // The XML declaration arrives as a different node type, so it does not reach
                    // this case.
                    case XmlNodeType.ProcessingInstruction: // <?xml-stylesheet href="dış çizelge"?>
                        if (string.Equals(arac.Name, "xml-stylesheet", StringComparison.OrdinalIgnoreCase))
                        {
                            hata = "SVG dış stil sayfası (xml-stylesheet) taşıyor. Temiz bir dışa aktarım kullanın.";
                            return null;
                        }
                        break;
                    case XmlNodeType.Element:
                    {
                        // The root is at Depth 0, so 128 nesting levels (depths 0 to 127) are
                        // accepted and the next one is rejected.
                        if (arac.Depth >= AzamiDerinlik) { hata = $"SVG çok iç içe (en fazla {AzamiDerinlik} seviye). Tasarımı sadeleştirip yeniden dışa aktarın."; return null; }
                        // This is checked before the element is added, so 20,000 elements pass and
                        // the 20,001st is rejected.
                        if (ogeler.Count >= AzamiEleman) { hata = $"SVG çok fazla öğe taşıyor (en fazla {AzamiEleman:N0}). Tasarımı sadeleştirip yeniden dışa aktarın."; return null; }
                        var ad = arac.LocalName;
                        // The list only grows, so it is empty exactly when the reader reaches the
                        // first element.
                        var kok = ogeler.Count == 0; // İlk öğe kök öğedir.
                        if (kok && !string.Equals(ad, "svg", StringComparison.OrdinalIgnoreCase))
                        {
                            hata = "Dosya SVG değil (kök öğe <svg> değil).";
                            return null;
                        }
                        if (YasakOgeler.Contains(ad))
                        {
                            hata = $"SVG çalıştırılabilir/dış kaynaklı öğe taşıyor (<{ad}>). Temiz bir dışa aktarım kullanın.";
                            return null;
                        }
                        if (MetinOgeleri.Contains(ad)) metinVar = true;
                        string? id = null;
                        string? href = null;
                        // The reader is moved through the attributes; MoveToElement below brings
                        // it back, so that IsEmptyElement refers to the element rather than to its
                        // last attribute.
                        if (arac.MoveToFirstAttribute())
                        {
                            do
                            {
                                // Inside do/while, continue jumps to the condition, so the reader
                                // still advances to the next attribute.
                                if (arac.NamespaceURI == "http://www.w3.org/2000/xmlns/") continue; // ad alanı önek tanımı, bir öznitelik değil.
                                var anAd = arac.LocalName;
                                var deger = arac.Value;
                                // Any attribute whose local name starts with "on", in any case and
                                // with any prefix, is rejected.
                                if (anAd.StartsWith("on", StringComparison.OrdinalIgnoreCase))
                                {
                                    hata = $"SVG olay işleyicisi taşıyor ({anAd}). Temiz bir dışa aktarım kullanın.";
                                    return null;
                                }
                                if (string.Equals(anAd, "href", StringComparison.OrdinalIgnoreCase)) // xlink:href da burada (LocalName'ı "href")
                                {
                                    if (!BaglantiKabulEdilir(deger, out hata)) return null;
                                    href = deger.Trim();
                                }
                                // Every attribute value is scanned, not only href: fill="url(#g)"
                                // passes, while a url( pointing outside the document fails.
                                if (!UrlHedefleriYerel(deger, out hata)) return null;
                                if (string.Equals(anAd, "style", StringComparison.OrdinalIgnoreCase) && !StilKabulEdilir(deger, out hata)) return null;
                                if (string.Equals(anAd, "id", StringComparison.Ordinal)) id = deger.Trim();
                                // Size attributes are read only on the root, with exact-case
                                // names, so "Width" or "viewbox" are ignored.
                                if (!kok) continue;
                                if (string.Equals(anAd, "width", StringComparison.Ordinal)) genislik = deger;
                                else if (string.Equals(anAd, "height", StringComparison.Ordinal)) yukseklik = deger;
                                else if (string.Equals(anAd, "viewBox", StringComparison.Ordinal)) viewBox = deger;
                            } while (arac.MoveToNextAttribute());
                            arac.MoveToElement();
                        }
                        var indeks = ogeler.Count;
                        // The top of the stack is the nearest open ancestor; if a <use> carries
                        // both href and xlink:href, the one read later wins.
                        ogeler.Add(new Oge(ad, yigin.Count > 0 ? yigin.Peek() : -1, string.Equals(ad, "use", StringComparison.OrdinalIgnoreCase) ? href : null));
                        // Empty or missing ids are not recorded, so an empty "#" target can never
                        // resolve.
                        if (!string.IsNullOrEmpty(id)) kimlikler.TryAdd(id, indeks);
                        // Self-closing elements produce no EndElement, so they must not be pushed,
                        // or later pops would remove the wrong parent.
                        if (!arac.IsEmptyElement) yigin.Push(indeks);
                        break;
                    }
                    case XmlNodeType.EndElement:
                        if (yigin.Count > 0) yigin.Pop();
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                        // Only text inside a <style> element is checked, including CDATA blocks;
                        // each text node is checked separately.
                        if (yigin.Count > 0 && string.Equals(ogeler[yigin.Peek()].Ad, "style", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!StilKabulEdilir(arac.Value, out hata) || !UrlHedefleriYerel(arac.Value, out hata)) return null;
                        }
                        break;
                }
            }
        }
        catch (XmlException ex)
        {
            // The parser's line number and message are passed on in the user-facing error.
            hata = "SVG geçerli bir XML değil (satır " + ex.LineNumber + ": " + ex.Message + ").";
            return null;
        }
        // This guards the case where the reader produced no element nodes at all.
        if (ogeler.Count == 0)
        {
            hata = "Dosya SVG değil (<svg> kökü yok).";
            return null;
        }
        // The expansion limit is checked before the sizes, so a runaway <use> tree is reported
        // even when sizes are missing.
        if (!AcilimSinirIcinde(ogeler, kimlikler, out hata)) return null;
        var kunye = Oran(genislik, yukseklik, viewBox, out hata);
        if (kunye is null) return null;
        // Oran always returns MetinVar as false, so the with-expression copies the result with the
        // flag gathered during parsing.
        return kunye with { MetinVar = metinVar };
    }

    /// <summary>Bir href değeri kabul edilebilir mi? Yalnız belge içi başvurular (#…) ve boyutu sınırlı gömülü raster görseller kabul edilir.</summary>
    private static bool BaglantiKabulEdilir(string deger, out string? hata)
    {
        hata = null;
        var kirpilmis = deger.Trim();
        // An empty or whitespace-only href, or one starting with "#", is accepted without checking
        // that the target exists.
        if (kirpilmis.Length == 0 || kirpilmis.StartsWith('#')) return true; // Belge içi başvuru.
        foreach (var onek in GomuluRasterOnekleri)
        {
            if (!kirpilmis.StartsWith(onek, StringComparison.OrdinalIgnoreCase)) continue;
            byte[] ham;
            // Only the part after the matched prefix is decoded.
            try { ham = Convert.FromBase64String(kirpilmis[onek.Length..]); }
            catch (FormatException) { hata = "SVG'deki gömülü görsel çözülemedi (base64 bozuk)."; return false; }
            // Any data that RasterGorsel.Olculer cannot turn into a width and height pair is
            // rejected.
            if (RasterGorsel.Olculer(ham) is not var (gomEn, gomBoy)) { hata = "SVG'deki gömülü görsel tanınamadı."; return false; }
            // Each side may be at most 4000, and the area at most 4,000,000, computed as long; for
            // example, 2500×2000 gives 5,000,000 and is rejected, even though each side fits.
            if (gomEn > 4000 || gomBoy > 4000 || (long)gomEn * gomBoy > 4_000_000L)
            {
                hata = $"SVG'deki gömülü görsel çok büyük ({gomEn}x{gomBoy}; en fazla 4000 kenar, 4 megapiksel).";
                return false;
            }
            // Only the first matching prefix is examined.
            return true;
        }
        // Anything else is rejected, for example a web address, a relative file path or a data URL
        // of another type.
        hata = "SVG dış dosya/adres başvurusu taşıyor (href). Görseller dosyanın İÇİNE gömülmeli; temiz bir dışa aktarım kullanın.";
        return false;
    }

    /// <summary>Metindeki her url(…) yalnız belge içine (#…) başvurabilir.</summary>
    private static bool UrlHedefleriYerel(string metin, out string? hata)
    {
        hata = null;
        var bakilan = 0;
        // Each case-insensitive "url(" is handled in turn; after skipping whitespace and quotes,
        // the next character must be '#'. For example, url( '#clip' ) passes, while url(a.png), or
        // a "url(" at the very end of the text, fails.
        while ((bakilan = metin.IndexOf("url(", bakilan, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            var oku = bakilan + 4;
            while (oku < metin.Length && (char.IsWhiteSpace(metin[oku]) || metin[oku] is '"' or '\'')) oku++;
            if (oku >= metin.Length || metin[oku] != '#')
            {
                hata = "SVG dış dosya/adres başvurusu taşıyor (url(…)). Temiz bir dışa aktarım kullanın.";
                return false;
            }
            // Continuing from the checked position moves the search forward, so the loop ends.
            bakilan = oku;
        }
        return true;
    }

    /// <summary>
    /// This is applied both to style attributes and to the text of &lt;style&gt; elements.
    /// </summary>
    private static bool StilKabulEdilir(string metin, out string? hata)
    {
        hata = null;
        // Dış kaynak yükleyen ya da ifade çalıştıran stil yapıları: @import / expression().
        if (metin.Contains("@import", StringComparison.OrdinalIgnoreCase) ||
            metin.Contains("expression(", StringComparison.OrdinalIgnoreCase))
        {
            hata = "SVG stili dış kaynak/ifade taşıyor (@import / expression). Temiz bir dışa aktarım kullanın.";
            return false;
        }
        return true;
    }

    /// <summary>&lt;use&gt; başvuruları açıldığında çizilecek toplam öğe sayısını sınırlar; döngüsel ya da çok derin zincirleri reddeder.</summary>
    private static bool AcilimSinirIcinde(List<Oge> ogeler, Dictionary<string, int> kimlikler, out string? hata)
    {
        hata = null;
        // Child lists are rebuilt from the parent indices; element 0 is the root, and every other
        // element hangs below it.
        var cocuklar = new List<int>[ogeler.Count];
        var varMi = false;
        for (var i = 0; i < ogeler.Count; i++)
        {
            if (ogeler[i].Ebeveyn >= 0) (cocuklar[ogeler[i].Ebeveyn] ??= new List<int>()).Add(i);
            // Hedef is non-null only on <use> elements that carry an href.
            if (ogeler[i].Hedef != null) varMi = true;
        }
        // <use> yoksa açılım öğe sayısından büyük olamaz; öğe sayısı zaten sınırlı.
        if (!varMi) return true;
        // Her öğenin bedeli: kendisi + başvurduğu öğenin bedeli + çocuklarının bedelleri. Sonuçlar önbelleğe alınır,
        // -2 işlenmekte olan öğeyi (döngü tespiti) gösterir.
        var bedel = new long[ogeler.Count];
        // -1 marks a cost that has not been computed yet.
        Array.Fill(bedel, -1);
        string? sorun = null;
        // The cost is 1 for the element itself, plus the full cost of its "#id" target, plus its
        // children. For example, a <g id="a"> with three children costs 4, one <use href="#a">
        // costs 5, and ten of them cost 50. Caching keeps the work linear, even when repeated
        // references make the counted total grow quickly.
        long Hesapla(int i, int derinlik)
        {
            // Once a problem has been recorded, every pending call returns 0, so the recursion
            // unwinds quickly.
            if (sorun != null) return 0;
            // Nesting depth is capped at 128 during parsing, so this limit can only be exceeded by
            // chains of <use> hops.
            if (derinlik > 512) { sorun = "SVG'deki iç içe <use> zinciri çok derin."; return 0; }
            if (bedel[i] >= 0) return bedel[i];
            // Meeting -2 means the element is still being computed higher up the stack; <g
            // id="a"><use href="#a"/></g> ends here.
            if (bedel[i] == -2) { sorun = "SVG'de döngüsel <use> başvurusu var (öğe kendini kullanıyor)."; return 0; }
            bedel[i] = -2;
            long toplam = 1;
            // Only the "#id" form is followed; unknown ids and data URLs add nothing to the cost.
            if (ogeler[i].Hedef is { Length: > 1 } h && h[0] == '#' && kimlikler.TryGetValue(h[1..], out var hedefIndeks))
                toplam += Hesapla(hedefIndeks, derinlik + 1);
            if (cocuklar[i] is { } altlar)
                foreach (var cocuk in altlar)
                {
                    toplam += Hesapla(cocuk, derinlik + 1);
                    // The cached cost is then partial, but it is already above the limit, which is
                    // all the final check needs.
                    if (toplam > AzamiIslenecekOge) break; // sınır aşıldı, kalan kardeşlere bakmaya gerek yok
                }
            // Clamping to the limit plus one keeps the sums small, and any cached value above the
            // limit still signals failure.
            return bedel[i] = Math.Min(toplam, AzamiIslenecekOge + 1L);
        }
        // Starting from the root covers every element, because all of them descend from it.
        var toplamBedel = Hesapla(0, 0);
        if (sorun != null) { hata = sorun; return false; }
        if (toplamBedel > AzamiIslenecekOge)
        {
            hata = $"SVG <use> açılımıyla çok fazla öğe çizdiriyor (en fazla {AzamiIslenecekOge:N0}). " +
                   "Tasarımı sadeleştirip yeniden dışa aktarın.";
            return false;
        }
        return true;
    }

    /// <summary>Kökte width ve height ikisi de varsa ve yüzde değilse ölçü onlardan alınır; aksi hâlde viewBox'ın genişlik ve yüksekliği kullanılır. Biri mutlak birimdeyken ikisinin birimi farklıysa reddedilir.</summary>
    private static Kunye? Oran(string? genislik, string? yukseklik, string? viewBox, out string? hata)
    {
        hata = null;
        var en = Uzunluk(genislik);
        var boy = Uzunluk(yukseklik);
        // The code falls back to viewBox when width or height is missing, unparsable or a
        // percentage; for example, width="100%" height="50%" viewBox="0 0 800 600" gives 800×600.
        if (en is null || boy is null || en.Value.birim == "%" || boy.Value.birim == "%")
        {
            var vb = ViewBox(viewBox);
            if (vb is not var (genislikVb, yukseklikVb))
            {
                hata = "SVG'nin ölçüsü yok: kök öğede viewBox (ya da width ve height) bulunmalı. Tasarım programından yeniden dışa aktarın.";
                return null;
            }
            // viewBox values carry no unit, so the numbers are used as they are.
            return new Kunye(genislikVb, yukseklikVb, MetinVar: false);
        }
        var (enDeger, enBirim) = en.Value;
        var (boyDeger, boyBirim) = boy.Value;
        // Zero or negative sizes are rejected outright rather than falling back to viewBox.
        if (enDeger <= 0 || boyDeger <= 0) { hata = "SVG'nin width/height değeri sıfır ya da eksi."; return null; }
        // For example, 210mm with 297mm passes, and so does 300px with 2em; 210mm with a unitless
        // 800 is rejected.
        if ((MutlakBirimler.Contains(enBirim) || MutlakBirimler.Contains(boyBirim)) && enBirim != boyBirim)
        {
            hata = $"SVG'nin width ve height değeri farklı birimde ({enBirim}/{boyBirim}); " +
                   "belgede bozuk ölçeklenir. İkisini aynı birimle ya da viewBox ile yazın.";
            return null;
        }
        // The unit is discarded, so En and Boy hold the bare numbers.
        return new Kunye(enDeger, boyDeger, MetinVar: false);
    }

    private static (float deger, string birim)? Uzunluk(string? deger)
    {
        if (string.IsNullOrWhiteSpace(deger)) return null;
        var eslesme = UzunlukDeseni.Match(deger);
        if (!eslesme.Success) return null;
        // Parsing uses the invariant culture, so '.' is always the decimal point; IsFinite rejects
        // values such as "1e40", which parses to infinity as a float.
        if (!float.TryParse(eslesme.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var sayi)
            || !float.IsFinite(sayi))
        {
            return null;
        }
        // The unit is lowercased, and it is an empty string when none was given.
        return (sayi, eslesme.Groups[2].Value.ToLowerInvariant());
    }

    /// <summary>viewBox: "min-x min-y width height" — ayırıcı boşluk ya da virgül.</summary>
    private static (float en, float boy)? ViewBox(string? deger)
    {
        if (string.IsNullOrWhiteSpace(deger)) return null;
        // Because empty entries are removed, "0, 0, 800, 600" splits into four parts, just as "0 0
        // 800 600" does.
        var parcalar = deger.Split(new[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (parcalar.Length != 4) return null;
        var sayilar = new float[4];
        for (var i = 0; i < 4; i++)
        {
            if (!float.TryParse(parcalar[i], NumberStyles.Float, CultureInfo.InvariantCulture, out sayilar[i])
                || !float.IsFinite(sayilar[i]))
            {
                return null;
            }
        }
        // min-x and min-y may be any finite number, but the width and height must be positive; "0
        // 0 800 600" gives (800, 600).
        if (sayilar[2] <= 0 || sayilar[3] <= 0) return null;
        return (sayilar[2], sayilar[3]);
    }

    /// <summary>Belge üreticisinin (SvgImage.FromText) dosyayı gerçekten açıp açamadığını dener.</summary>
    public static bool BelgeUreticisiAcabilir(string metin, out string? hata)
    {
        hata = null;
        // The loaded image is disposed at once, because the call only tests whether it loads;
        // OutOfMemoryException is not caught and propagates.
        try { using var _ = QuestPDF.Infrastructure.SvgImage.FromText(metin); return true; }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            hata = "SVG belge üreticisinde açılamadı (dosya bozuk ya da desteklenmeyen bir yapı taşıyor). Tasarım programından yeniden dışa aktarın.";
            return false;
        }
    }
}
