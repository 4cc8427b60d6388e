/*
 * Sorts out how the previous API process ended and builds the crash record for it, using the
 * leftover work marker and any event-log evidence. Degerlendir picks one of four outcomes. Only
 * the process and machine outcomes lead to a record, built by SurecKaydi or MakineKaydi. Private
 * helpers turn exit codes into text, pull a short summary and a detail block out of .NET crash
 * text, and cut both to fixed lengths.
 */
using System.Globalization;
using IsYeriApi.Application.Interfaces;

namespace IsYeriApi.Infrastructure.Sistem;

// Önceki sürecin kapanışını, geride kalan çalışma işaretinden ve olay günlüğü
// kanıtından sınıflandırır: temiz, planlı, süreç çöküşü ya da makine yeniden başlaması.
public static class ApiCokmeSiniflandirici
{
    /// <summary>
    /// These strings are written into each record's type field, so records can later be told apart
    /// as process crashes or machine restarts.
    /// </summary>
    public const string TurSurec = "surec";
    public const string TurMakine = "makine";

    private const int SebepSiniri = 300;
    private const int AyrintiSiniri = 1000;

    public static OncekiKapanis Degerlendir(CalismaIsareti? onceki, DateTime makineAcilisUtc)
    {
        if (onceki is null)
        {
            return OncekiKapanis.Temiz;
        }

        if (onceki.KapanisBasladiUtc is not null)
        {
            return OncekiKapanis.Planli;
        }

        // A marker whose process started before the machine booted can only have died with the
        // machine. For example, a boot at 08:00 and a start at 07:30 give Makine, while a start at
        // 08:05 gives Surec.
        return onceki.BaslangicUtc < makineAcilisUtc ? OncekiKapanis.Makine : OncekiKapanis.Surec;
    }

    // Sebep en önemli bilgiyle başlar: kod, modül, ardından .NET özeti; uzunluk sınırı
    // keserse arkadaki kısım gider.
    public static ApiCokmeKaydi SurecKaydi(CalismaIsareti onceki, SurecOlumKaniti? kanit, DateTime tespitUtc)
    {
        // The raw code has an optional 0x stripped and is parsed as hex: "0xC0000005" becomes
        // 3221225477 and is printed again as "0xC0000005". If parsing fails, the raw text is kept
        // as it is. Without a raw code, the exit code is used instead.
        var kod = kanit?.IstisnaKodu is { Length: > 0 } ham
            ? KodMetni(uint.TryParse(ham.Replace("0x", "", StringComparison.OrdinalIgnoreCase), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var sayi) ? sayi : null, ham)
            : kanit?.CikisKodu is { } c ? KodMetni(c, null) : null;

        var parcalar = new List<string>();
        if (kod is not null)
        {
            // KodAdi only knows the hex forms, so a small exit code such as 1 is written as "çıkış
            // kodu 1".
            parcalar.Add(KodAdi(kod) is { } ad ? $"{kod} {ad}" : $"çıkış kodu {kod}");
        }

        if (kanit?.Modul is { Length: > 0 } modul)
        {
            parcalar.Add(modul);
        }

        // Olay kaydında .NET metni yoksa sürecin kendi yakaladığı yakalanmamış istisnanın
        // ilk satırı kullanılır.
        var net = NetOzeti(kanit?.NetMetni) ?? IlkSatir(onceki.Istisna);
        if (net is not null)
        {
            parcalar.Add(net);
        }

        if (parcalar.Count == 0)
        {
            parcalar.Add("Sebep bulunamadı: olay günlüğünde bu sürece ait iz yok");
        }

        // With no time in the evidence, the last heartbeat stands in and the second argument marks
        // that time as approximate.
        return new ApiCokmeKaydi(
            kanit?.ZamanUtc ?? onceki.SonSinyalUtc,
            kanit?.ZamanUtc is null,
            TurSurec,
            Kisalt(string.Join(" · ", parcalar), SebepSiniri)!,
            kod,
            kanit?.Modul,
            onceki.Surum,
            onceki.Pid,
            onceki.BaslangicUtc,
            onceki.SonSinyalUtc,
            tespitUtc,
            Kisalt(NetAyrintisi(kanit?.NetMetni) ?? onceki.Istisna, AyrintiSiniri));
    }

    // null: makinenin kapanış şekli okunamadı.
    // Olayın zamanı bilinmediği için son sinyal kullanılır ve zaman yaklaşık işaretlenir.
    public static ApiCokmeKaydi MakineKaydi(CalismaIsareti onceki, bool? beklenmedik, DateTime makineAcilisUtc, DateTime tespitUtc)
    {
        var sebep = beklenmedik switch
        {
            true => "Makine düzgün kapanmadı (elektrik, kilitlenme ya da zorla kapatma); API onunla gitti",
            false => "Makine yeniden başladı ama API'nin kapanışı kayda geçmedi",
            null => "Makine yeniden başladı; kapanışın düzgün olup olmadığı okunamadı",
        };

        return new ApiCokmeKaydi(
            onceki.SonSinyalUtc,
            true,
            TurMakine,
            sebep,
            null,
            null,
            onceki.Surum,
            onceki.Pid,
            onceki.BaslangicUtc,
            onceki.SonSinyalUtc,
            tespitUtc,
            "Makine açılışı " + makineAcilisUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC");
    }

    /// <summary>
    /// Codes above 0xFFFF get eight uppercase hex digits so they match the KodAdi keys. Smaller
    /// codes are printed in decimal.
    /// </summary>
    private static string? KodMetni(uint? kod, string? ham) => kod switch
    {
        null => ham,
        > 0xFFFF => $"0x{kod.Value:X8}",
        _ => kod.Value.ToString(CultureInfo.InvariantCulture),
    };

    private static string? KodAdi(string kod) => kod switch
    {
        "0xC0000005" => "erişim ihlali (native)",
        "0xE0434352" => ".NET yakalanmamış istisna",
        "0xC00000FD" => "yığın taşması",
        "0xC0000409" => "hızlı sonlandırma (fail-fast)",
        "0xC0000374" => "heap bozulması",
        "0x80131506" => ".NET motor hatası",
        _ => null,
    };

    // "Exception Info:" satırını ve hemen ardındaki "--->" iç istisna satırını alır;
    // yoksa yığın dökümündeki ilk "at " karesinin yöntem adını döndürür.
    internal static string? NetOzeti(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin))
        {
            return null;
        }

        // Splitting on '\n' and then trimming '\r' handles both LF and CRLF text.
        var satirlar = metin.Split('\n').Select(s => s.TrimEnd('\r')).ToList();
        var istisna = satirlar.FindIndex(s => s.StartsWith("Exception Info:", StringComparison.Ordinal));
        if (istisna >= 0)
        {
            var ozet = satirlar[istisna]["Exception Info:".Length..].Trim();
            if (istisna + 1 < satirlar.Count && satirlar[istisna + 1].TrimStart().StartsWith("--->", StringComparison.Ordinal))
            {
                // [4..] drops the four-character "--->" prefix, leaving only the inner exception's
                // text.
                ozet += " → " + satirlar[istisna + 1].TrimStart()[4..].Trim();
            }

            return ozet;
        }

        var kare = satirlar.Select(s => s.Trim()).FirstOrDefault(s => s.StartsWith("at ", StringComparison.Ordinal));
        if (kare is null)
        {
            return null;
        }

        // Removes "at " and cuts at the first '(' to keep only the method name: "at A.B(Int32 x)"
        // gives "yığın: A.B".
        kare = kare[3..];
        var parantez = kare.IndexOf('(');
        return "yığın: " + (parantez > 0 ? kare[..parantez] : kare);
    }

    private static string? NetAyrintisi(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin))
        {
            return null;
        }

        var satirlar = metin.Split('\n').Select(s => s.TrimEnd('\r')).ToList();
        var baslangic = satirlar.FindIndex(s =>
            s.StartsWith("Exception Info:", StringComparison.Ordinal) ||
            s.StartsWith("Stack:", StringComparison.Ordinal));
        // When there is no "Exception Info:" or "Stack:" line, the whole text is kept as the
        // detail.
        var ayrinti = baslangic < 0 ? satirlar : satirlar.Skip(baslangic);
        return string.Join('\n', ayrinti).Trim();
    }

    private static string? IlkSatir(string? metin) =>
        string.IsNullOrWhiteSpace(metin) ? null : metin.Split('\n')[0].Trim();

    /// <summary>
    /// Keeps sinir-1 characters plus "…", so the result is exactly sinir characters long: 350
    /// characters with a limit of 300 give 299 + "…". Null passes through unchanged. sinir must be
    /// at least 1.
    /// </summary>
    internal static string? Kisalt(string? metin, int sinir) =>
        metin is not null && metin.Length > sinir ? metin[..(sinir - 1)] + "…" : metin;
}
