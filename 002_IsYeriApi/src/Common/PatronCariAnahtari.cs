using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IsYeriApi.Common;

/// <summary>
/// Cari grup ANAHTARI — aynı cariyi arama/filtre/sıralama listelerinde aynı kimlikle bulmanın tek kaynağı.
/// Önce VERGİ NO, yoksa BÜYÜK-HARF ÜNVAN.
/// </summary>
public static class PatronCariAnahtari
{
    /// <summary>Anahtar türü: "vkn" = vergi no (VKN/TCKN), "unvan" = büyük harfli ünvan.</summary>
    public const string TurVkn = "vkn";
    public const string TurUnvan = "unvan";

    public static Kimlik Coz(string? vergiNo, string? unvan)
    {
        var vergi = VergiNoTemiz(vergiNo);
        // A valid tax number always wins over the name, so one partner keeps one key even if its
        // name is spelled differently.
        return vergi != null ? new Kimlik(vergi, TurVkn) : new Kimlik(UnvanAnahtari(unvan), TurUnvan);
    }

    // Dijit ayıkla; sayım 10 (VKN) veya 11 (TCKN) değilse → null (ünvan düşer);
    // tüm rakamları aynı olan doldurma değerleri (0000000000, 11111111111) → null.
    internal static string? VergiNoTemiz(string? vergiNo)
    {
        if (string.IsNullOrWhiteSpace(vergiNo)) return null;
        // Only digits are kept, so "123 456 7890" becomes "1234567890" and passes the 10-digit
        // check.
        var t = new string(vergiNo.Where(char.IsDigit).ToArray());
        if (t.Length != 10 && t.Length != 11) return null;
        // A number made of one repeated digit, such as 0000000000, is treated as filler and falls
        // back to the name key.
        if (t.Distinct().Count() == 1) return null;
        return t;
    }

    /// <summary>
    /// Ünvan anahtarı: Türkçe büyük-harf katlama, harf/rakam dışı karakterleri boşluğa çevirme ve
    /// şirket türü sözcüklerinin atılması. Kararlı string, Ordinal anahtar.
    /// </summary>
    public static string UnvanAnahtari(string? unvan)
    {
        var katli = Katla(unvan ?? "");
        var sb = new StringBuilder(katli.Length);
        foreach (var c in katli)
            sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
        var sozcukler = sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var kalan = sozcukler.Where(t => !AtilanSozcukler.Contains(t)).ToArray();
        // Son-çare yedek: ünvanı TAMAMEN kara-listede olan ("A.S.","A.Ş.") boş anahtar vermesin —
        // ham halini korur.
        var ham = string.Join(' ', kalan.Length > 0 ? kalan : sozcukler);
        // Null or empty names all share this one key.
        return ham.Length > 0 ? ham : "(adsiz)";
    }

    /// <summary>
    /// Entries must already be in folded form (ASCII upper case, no dots), because they are
    /// compared Ordinal against folded words.
    /// </summary>
    private static readonly HashSet<string> AtilanSozcukler = new(StringComparer.Ordinal)
    {
        "AS", "A", "S", "ANONIM", "SIRKETI", "SIRKET", "LTD", "LIMITED", "STI", "SAN", "SANAYI", "TIC", "TICARET", "VE",
    };

    private static string Katla(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            switch (c)
            {
                case 'Ç': case 'ç': sb.Append('C'); break;
                case 'Ğ': sb.Append('G'); break; case 'ğ': sb.Append('G'); break;
                // Dotted and dotless i, in both cases, all fold to ASCII "I", so "şirketi",
                // "ŞİRKETİ" and "SIRKETI" give the same key.
                case 'I': case 'i': case 'İ': case 'ı': sb.Append('I'); break;
                case 'Ö': case 'ö': sb.Append('O'); break;
                case 'Ş': case 'ş': sb.Append('S'); break;
                case 'Ü': case 'ü': sb.Append('U'); break;
                // Dots are dropped rather than turned into spaces, so "A.Ş." folds to the single
                // word "AS", which the legal-form list then removes.
                case '.': break;
                default: sb.Append(char.ToUpperInvariant(c)); break;
            }
        }
        // Null characters are removed from the key.
        return sb.ToString().Replace("\0", "");
    }

    public readonly record struct Kimlik(string Deger, string Tur);
}
