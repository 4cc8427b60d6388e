/*
 * Works out the state of each leaf in cheque books by matching leaf numbers to candidate cheques
 * from the external system. Hesapla is the entry point. It indexes saved marks by (book id, leaf
 * index) and calls Eslestir once for all books, so that no candidate is bound to two leaves.
 * KarneHesapla then turns each book's matches and marks into leaf statuses and counters. Cekirdek
 * reduces cheque numbers to comparable integers, BankaAnahtar folds bank names into fixed keys,
 * and HavuzaUygun limits which candidates a book may take. BorcluOnekleri and OnekLikeKalibi
 * produce distinct debtor prefixes and escaped LIKE patterns for them.
 */
using System.Globalization;
using System.Text;

namespace IsYeriApi.Common;

/// <summary>
/// Karne sayfalarının Mikro üzerinde izlenmesi ve durum hesabı.
/// </summary>
public static class CekKarneHesabi
{
    /// <summary>
    /// Çek numarasının sonundaki rakam grubu için en çok hane; daha uzunu long'a sığmaz.
    /// </summary>
    private const int EnCokHane = 18;

    /// <summary>Karne numarasının çekirdeği (çek numarasının sonundaki rakamlar); rakam yoksa null.</summary>
    public static long? Cekirdek(string? no)
    {
        if (string.IsNullOrWhiteSpace(no)) return null;
        // Only trailing whitespace is dropped, so trailing spaces do not hide the digit run.
        var span = no.AsSpan().TrimEnd();
        var bas = span.Length;
        // Walks back from the end while characters are ASCII digits; bas ends at the first digit
        // of the trailing run. Example: "AB 000123" gives bas 3 and the run "000123".
        while (bas > 0 && span[bas - 1] is >= '0' and <= '9')
            bas--;
        // No trailing digit at all, such as "AB", means there is no core.
        if (bas == span.Length) return null;
        var rakamlar = span[bas..].TrimStart('0');
        // A run made only of zeros, such as "X000", has core 0.
        if (rakamlar.IsEmpty) return 0;
        // Leading zeros are removed before this length check, so "000123" counts as 3 digits.
        if (rakamlar.Length > EnCokHane) return null;
        return long.Parse(rakamlar, NumberStyles.None, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Türkçe ve şapkalı harfleri ASCII büyük harfe indirger; birleşik aksan işaretleri atılır.
    /// </summary>
    public static string AsciiBuyuk(string? metin)
    {
        if (string.IsNullOrEmpty(metin)) return "";
        var sonuc = new StringBuilder(metin.Length);
        foreach (var ch in metin)
        {
            // Combining accents are dropped, so a letter in decomposed form folds the same as its
            // precomposed form.
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            sonuc.Append(ch switch
            {
                'Î' or 'î' or 'İ' or 'ı' => 'I',
                'Ş' or 'ş' => 'S',
                'Ğ' or 'ğ' => 'G',
                'Û' or 'Ü' or 'û' or 'ü' => 'U',
                'Ö' or 'ö' => 'O',
                'Ç' or 'ç' => 'C',
                'Â' or 'â' => 'A',
                _ => char.ToUpperInvariant(ch),
            });
        }
        return sonuc.ToString();
    }

    /// <summary>
    /// Banka adının eşleştirme anahtarı; tanınmayan adlar için boş döner.
    /// </summary>
    public static string BankaAnahtar(string? metin)
    {
        var buyuk = AsciiBuyuk(metin);
        if (buyuk.Length == 0) return "";
        var sb = new StringBuilder(buyuk.Length);
        // borsuk is true right after a separator or at the start, so leading separators are
        // skipped and each run of separators becomes a single space.
        var borsuk = true;
        foreach (var ch in buyuk)
        {
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(ch);
                borsuk = false;
            }
            else if (!borsuk)
            {
                sb.Append(' ');
                borsuk = true;
            }
        }
        // Example: "  Türkiye--Ekonomi " becomes "TURKIYE EKONOMI". Any trailing single space is
        // removed here.
        var kompakt = sb.ToString().TrimEnd();
        // "Ziraat Katılım Bankası" kelimeyle "ZIRAAT" var diye düz karneyle eşleşmesin.
        if (Var(kompakt, "ZIRAAT") && Var(kompakt, "KATILIM")) return "ZIRAAT KATILIM";
        // The checks run in order and the first hit wins, so moving a line can change which key a
        // name gets.
        if (Var(kompakt, "ZIRAAT")) return "ZIRAAT";
        if (Var(kompakt, "YAPI")) return "YAPIKREDI";
        if (Var(kompakt, "HALK")) return "HALKBANK";
        if (Var(kompakt, "DENIZ")) return "DENIZBANK";
        if (Var(kompakt, "TEB") || Var(kompakt, "TURKIYE EKONOM")) return "TEB";
        if (Var(kompakt, "GARANT")) return "GARANTI";
        if (Var(kompakt, "ISBANK") || Var(kompakt, "IS BANK")) return "ISBANK";
        if (Var(kompakt, "AKBANK")) return "AKBANK";
        if (Var(kompakt, "VAKIF")) return "VAKIFBANK";
        if (Var(kompakt, "SEKER")) return "SEKERBANK";
        if (Var(kompakt, "EMLAK")) return "EMLAK KATILIM";
        if (Var(kompakt, "ANADOLU")) return "ANADOLUBANK";
        if (Var(kompakt, "FINANS")) return "FINANSBANK";
        return "";
    }

    /// <summary>Anahtarlar önceden boşluk aralı büyük harf olduğu için düz içerme yeterli sayılır.</summary>
    private static bool Var(string metin, string anahtar)
        => metin.Contains(anahtar, StringComparison.Ordinal);

    /// <summary>
    /// Mikro'nun yaprağa bağlayabildiği çekin havuzu.
    /// Şirketin kendi çeki (Tip 2) her zaman havuzda; Tip 0/1 çek ancak borçlu unvanı
    /// karnenin borçlu önekiyle başlıyorsa.
    /// </summary>
    internal static bool HavuzaUygun(CekKarneKaydi karne, CekKarneAdayCek cek)
    {
        // Type 2 is accepted without looking at the debtor. Types other than 0, 1 and 2 are never
        // eligible.
        if (cek.Tip == 2) return true;
        if (cek.Tip is not (0 or 1)) return false;
        if (string.IsNullOrWhiteSpace(karne.BorcluOneki)) return false;
        // Both sides are folded with AsciiBuyuk, so the comparison ignores case and Turkish
        // letters. Only the prefix is trimmed.
        return AsciiBuyuk(cek.Borclu).StartsWith(AsciiBuyuk(karne.BorcluOneki.Trim()), StringComparison.Ordinal);
    }

    /// <summary>Eşleşen çekin son pozisyonundan yaprak durumu.</summary>
    internal static string EslesenDurum(CekKarneAdayCek cek)
    {
        // For type 2, position 7 falls through to ACIK, while for the other types it means IADE.
        if (cek.Tip == 2)
            return cek.Sonpoz switch { 4 => "IADE", 10 => "ODENDI", _ => "ACIK" };
        return cek.Sonpoz switch
        {
            4 or 7 => "IADE",
            10 => "ODENDI",
            _ => "ACIK",
        };
    }

    /// <summary>
    /// İzlenen karnelerin borçlu unvan önekleri, tekrarsız.
    /// </summary>
    public static IReadOnlyList<string> BorcluOnekleri(IEnumerable<CekKarneKaydi> karneler)
    {
        var goruldu = new HashSet<string>(DbCollation.Comparer);
        var onekler = new List<string>();
        foreach (var karne in karneler)
        {
            // Books that are not tracked add no prefix.
            if (!karne.MikroIzle) continue;
            var onek = karne.BorcluOneki?.Trim();
            // The first spelling of a prefix is kept, and its position in the list is where it
            // first appeared. Duplicates are judged by DbCollation.Comparer.
            if (string.IsNullOrEmpty(onek) || !goruldu.Add(onek)) continue;
            onekler.Add(onek);
        }
        return onekler;
    }

    /// <summary>Ön eke LIKE kalıbı; [, % ve _ köşeli parantezle kaçırılır.</summary>
    public static string OnekLikeKalibi(string onek)
        => onek.Replace("[", "[[]", StringComparison.Ordinal)
            .Replace("%", "[%]", StringComparison.Ordinal)
            .Replace("_", "[_]", StringComparison.Ordinal) + "%";

    /// <summary>
    /// Karne listesini kaydedilmiş işaretler ve Mikro adaylarıyla hesaplar.
    /// </summary>
    public static IReadOnlyList<Contracts.CekSenet.CekKarneDto> Hesapla(
        IReadOnlyList<CekKarneKaydi> karneler,
        IReadOnlyList<CekKarneIsareti> isaretler,
        IReadOnlyList<CekKarneAdayCek> adaylar)
    {
        var isaretIndeksi = new Dictionary<(int KarneId, int Sira), CekKarneIsareti>();
        foreach (var isaret in isaretler)
            isaretIndeksi[(isaret.KarneId, isaret.Sira)] = isaret;

        // Matching is done over all books at once, so a candidate taken by one book cannot appear
        // on another.
        var eslesme = Eslestir(karneler, adaylar);

        var sonuc = new List<Contracts.CekSenet.CekKarneDto>(karneler.Count);
        foreach (var karne in karneler)
            sonuc.Add(KarneHesapla(karne, isaretIndeksi, eslesme));
        return sonuc;
    }

    /// <summary>
    /// Yaprak → Mikro çekini kurar. Adaylar çek numarasının çekirdeğine göre gruplanır;
    /// bir çek en fazla bir yaprağa bağlanır.
    /// </summary>
    private static Dictionary<(int KarneId, int Sira), CekKarneAdayCek> Eslestir(
        IReadOnlyList<CekKarneKaydi> karneler, IReadOnlyList<CekKarneAdayCek> adaylar)
    {
        var eslesme = new Dictionary<(int KarneId, int Sira), CekKarneAdayCek>();
        // Books are ordered by Id, so in each pass a lower Id gets the first choice of shared
        // candidates.
        var izlenenler = karneler.Where(k => k.MikroIzle).OrderBy(k => k.Id).ToList();
        if (izlenenler.Count == 0 || adaylar.Count == 0) return eslesme;

        var cekirdekler = new Dictionary<long, List<AdayBilgisi>>();
        foreach (var aday in adaylar)
        {
            var cekirdek = Cekirdek(aday.No);
            // Candidates with no trailing digits, or with more than 18 significant digits, can
            // never match a leaf.
            if (cekirdek is null) continue;
            if (!cekirdekler.TryGetValue(cekirdek.Value, out var grup))
                cekirdekler[cekirdek.Value] = grup = [];
            // The bank key is worked out once per candidate from both bank fields and reused for
            // every leaf that sees this candidate.
            grup.Add(new AdayBilgisi(aday, BankaAnahtar(aday.Banka1 + " " + aday.BanIsmi)));
        }

        var kullanilan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // İki geçiş: önce bankası karneyle uyuşan adaylar dağıtılır, sonra kalanlar.
        for (var gecis = 1; gecis <= 2; gecis++)
            foreach (var karne in izlenenler)
            {
                var karneBanka = BankaAnahtar(karne.Banka);
                for (var sira = 1; sira <= karne.Adet; sira++)
                {
                    if (eslesme.ContainsKey((karne.Id, sira))) continue;
                    // Leaf sira stands for number IlkNo + sira - 1. Example: IlkNo 1000 and Adet 3
                    // look up cores 1000, 1001 and 1002.
                    if (!cekirdekler.TryGetValue(karne.IlkNo + sira - 1, out var grup)) continue;
                    var secilen = Sec(karne, karneBanka, grup, kullanilan, yalnizBankaUyumlu: gecis == 1);
                    if (secilen is null) continue;
                    eslesme[(karne.Id, sira)] = secilen;
                    // Recording the Guid (case-insensitive) stops a later leaf or pass from taking
                    // the same cheque.
                    kullanilan.Add(secilen.Guid);
                }
            }

        return eslesme;
    }

    /// <summary>
    /// Sıradaki yaprak için en iyi Mikro çeki: önce bankası uyuşan, sonra kendi çeki
    /// (Tip 2), en son Guid sırası.
    /// </summary>
    private static CekKarneAdayCek? Sec(
        CekKarneKaydi karne,
        string karneBanka,
        List<AdayBilgisi> adaylar,
        HashSet<string> kullanilan,
        bool yalnizBankaUyumlu)
        => adaylar
            .Where(a => !kullanilan.Contains(a.Cek.Guid) && HavuzaUygun(karne, a.Cek))
            .Select(a => (a, BankaUyumlu: karneBanka.Length > 0 && karneBanka == a.BankaAnahtari))
            .Where(x => !yalnizBankaUyumlu || x.BankaUyumlu)
            .OrderByDescending(x => x.BankaUyumlu)
            .ThenByDescending(x => x.a.Cek.Tip == 2)
            .ThenBy(x => x.a.Cek.Guid, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.a.Cek)
            .FirstOrDefault();

    private static Contracts.CekSenet.CekKarneDto KarneHesapla(
        CekKarneKaydi karne,
        Dictionary<(int KarneId, int Sira), CekKarneIsareti> isaretler,
        Dictionary<(int KarneId, int Sira), CekKarneAdayCek> eslesmeler)
    {
        // A negative Adet is treated as zero leaves. The array has adet + 1 slots so a leaf index
        // can be used directly, and slot 0 is left unused.
        var adet = Math.Max(karne.Adet, 0);
        var durumlar = new string[adet + 1];
        // Holds the last leaf that counts as filled: matched, IPTAL or MIKRODA_YOK. An EKSIK mark
        // does not move it.
        var sonEslesen = 0;

        // 1) Eşleşen yaprak son pozisyonundan, eşleşmeyen yaprak IPTAL/EKSIK işaretinden,
        //    notlu ise MIKRODA_YOK, değilse BOS (izlenmiyorsa IZLENMIYOR).
        for (var sira = 1; sira <= adet; sira++)
        {
            var isaret = isaretler.GetValueOrDefault((karne.Id, sira));
            var isaretModu = IsaretDurumu(isaret);

            if (eslesmeler.TryGetValue((karne.Id, sira), out var eslesen))
            {
                var esleme = EslesenDurum(eslesen);
                // An IPTAL mark only overrides a returned cheque. Any other mark on a matched
                // leaf, including EKSIK, is ignored.
                durumlar[sira] = esleme == "IADE" && isaretModu == "IPTAL"
                    ? "IPTAL"
                    : esleme;
                sonEslesen = sira;
                continue;
            }

            if (isaretModu == "IPTAL")
            {
                durumlar[sira] = "IPTAL";
                sonEslesen = sira;
            }
            else if (isaretModu == "EKSIK")
            {
                durumlar[sira] = "EKSIK";
            }
            else if (karne.MikroIzle && NotVar(isaretler.GetValueOrDefault((karne.Id, sira))))
            {
                // Notu olan eşleşmemiş yaprak Mikro'da yok sayılır.
                durumlar[sira] = "MIKRODA_YOK";
                sonEslesen = sira;
            }
            else
            {
                durumlar[sira] = karne.MikroIzle ? "BOS" : "IZLENMIYOR";
            }
        }

        // 2) Son dolu yaprağa kadar kalan BOS yapraklar EKSİK:
        //    ortasında bir yaprağı kesilmemiş çek karnesi tam kesilmiş sayılmaz.
        if (karne.MikroIzle)
        {
            // Example: in 5 leaves, leaf 2 is ACIK, leaf 4 is marked IPTAL and the rest are
            // unmarked. Leaves 1 and 3 become EKSIK and leaf 5 stays BOS.
            for (var sira = 1; sira < sonEslesen; sira++)
                if (durumlar[sira] == "BOS")
                    durumlar[sira] = "EKSIK";
        }

        var acik = 0; var odendi = 0; var iade = 0; var iptal = 0; var mikrodaYok = 0; var eksik = 0; var bos = 0;
        var yapraklar = new List<Contracts.CekSenet.CekKarneYaprakDto>(adet);
        for (var sira = 1; sira <= adet; sira++)
        {
            // IZLENMIYOR is not counted in any counter.
            switch (durumlar[sira])
            {
                case "ACIK": acik++; break;
                case "ODENDI": odendi++; break;
                case "IADE": iade++; break;
                case "IPTAL": iptal++; break;
                case "MIKRODA_YOK": mikrodaYok++; break;
                case "EKSIK": eksik++; break;
                case "BOS": bos++; break;
            }

            eslesmeler.TryGetValue((karne.Id, sira), out var eslesen);
            var isaret = isaretler.GetValueOrDefault((karne.Id, sira));
            // The due date is written as invariant yyyy-MM-dd, or left null when the leaf is
            // unmatched or has no date.
            var vade = eslesen?.Vade is { } vd ? vd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
            yapraklar.Add(new Contracts.CekSenet.CekKarneYaprakDto
            {
                Sira = sira,
                No = karne.Onek + (karne.IlkNo + sira - 1).ToString(CultureInfo.InvariantCulture),
                Durum = durumlar[sira],
                Vade = vade,
                Tutar = eslesen?.Tutar,
                Cari = eslesen?.NeredeUnvan,
                Sonpoz = eslesen?.Sonpoz,
                KaynakTip = eslesen?.Tip,
                MikroCekNo = eslesen?.No,
                // Eşleşen çekin Mikro'daki bankası.
                Banka = eslesen?.Banka1,
                Not = string.IsNullOrWhiteSpace(isaret?.Not) ? null : isaret!.Not,
                KaynakGuid = eslesen?.Guid,
            });
        }

        return new Contracts.CekSenet.CekKarneDto
        {
            Id = karne.Id,
            Firma = karne.Firma,
            Banka = karne.Banka,
            Onek = karne.Onek ?? "",
            IlkNo = karne.IlkNo,
            SonNo = karne.IlkNo + karne.Adet - 1,
            Adet = karne.Adet,
            MikroIzle = karne.MikroIzle,
            BorcluOneki = karne.BorcluOneki,
            Aciklama = karne.Aciklama,
            Kesilen = acik + odendi + iade,
            Acik = acik,
            Odendi = odendi,
            Iade = iade,
            Iptal = iptal,
            MikrodaYok = mikrodaYok,
            Eksik = eksik,
            Bos = bos,
            Yapraklar = yapraklar,
        };
    }

    private static bool NotVar(CekKarneIsareti? isaret) => !string.IsNullOrWhiteSpace(isaret?.Not);

    private static string? IsaretDurumu(CekKarneIsareti? isaret)
    {
        // Trimmed and compared case-insensitively. Any value other than IPTAL or EKSIK counts as
        // no mark.
        var d = isaret?.Durum?.Trim();
        if (string.Equals(d, "IPTAL", StringComparison.OrdinalIgnoreCase)) return "IPTAL";
        if (string.Equals(d, "EKSIK", StringComparison.OrdinalIgnoreCase)) return "EKSIK";
        return null;
    }

    /// <summary>
    /// Pairs a candidate with its precomputed bank key so Sec can compare keys without folding
    /// names again.
    /// </summary>
    private sealed record AdayBilgisi(CekKarneAdayCek Cek, string BankaAnahtari);
}

/// <summary>
/// Karne kaydı için yazım verisi.
/// </summary>
public sealed record CekKarneYazim(
    string Firma,
    string Banka,
    string Onek,
    long IlkNo,
    int Adet,
    bool MikroIzle,
    string BorcluOneki,
    string Aciklama)
{
    /// <summary>
    /// Last leaf number, counting the first. Example: IlkNo 500 and Adet 25 give 524.
    /// </summary>
    public long SonNo => IlkNo + Adet - 1;
}
