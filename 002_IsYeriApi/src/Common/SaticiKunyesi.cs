using System.Text.Json.Nodes;

namespace IsYeriApi.Common;

/// <summary>
/// Mikro'nun firma/şube kayıtlarından belge üst bilgisini (satıcı künyesi) kuran
/// yardımcı. Alanlar: Unvan(+Unvan2), VKN, VergiDairesi, Adres
/// (Mahalle/Cadde/Sokak/Semt/AptNo/DaireNo), Ilce, Il, PostaKodu, Tel, Faks, Email, MersiNo.
/// </summary>
public static class SaticiKunyesi
{
    /// <summary>Mikro'nun boş yerine koyduğu '-' ve '.' ile boş metni (null, ''/'-'/'.'/'--') eler.</summary>
    public static bool Bos(string? s) =>
        string.IsNullOrWhiteSpace(s) || s.Trim() is "-" or "." or "--";

    private static string? Temiz(string? s) => Bos(s) ? null : s!.Trim();

    /// <summary>
    /// Adres parçalarını birleştirir: Mahalle, Cadde, Sokak, Semt, 'No:' AptNo, 'D:' DaireNo.
    /// Boş-olmayan parçalar tek boşlukla birleştirilir; hepsi boşsa null döner.
    /// </summary>
    public static string? AdresBirlestir(MikroSubeBilgisi s)
    {
        var parcalar = new List<string>();
        if (!Bos(s.Mahalle)) parcalar.Add(s.Mahalle!.Trim());
        if (!Bos(s.Cadde)) parcalar.Add(s.Cadde!.Trim());
        if (!Bos(s.Sokak)) parcalar.Add(s.Sokak!.Trim());
        if (!Bos(s.Semt)) parcalar.Add(s.Semt!.Trim());
        if (!Bos(s.AptNo)) parcalar.Add("No:" + s.AptNo!.Trim());
        if (!Bos(s.DaireNo)) parcalar.Add("D:" + s.DaireNo!.Trim());
        return parcalar.Count > 0 ? string.Join(" ", parcalar) : null;
    }

    /// <summary>
    /// Mikro'nun ayrı tutulan telefon alanlarını tek düze <c>+ülke bölge numara</c> biçimine
    /// getirir. Ülke kodu yoksa 90 kullanılır; bölge kodu varsa araya girer; numara 7 haneyse
    /// 3+2+2 gruplanır. Numarada hiç rakam yoksa null.
    /// </summary>
    public static string? TelefonBicimle(string? ulke, string? bolge, string? no)
    {
        // Keeps only the digits, so "(212) 555-1234" becomes "2125551234"; null or empty input
        // gives an empty string.
        string d(string? x) => new(string.IsNullOrEmpty(x) ? Array.Empty<char>() : x.Where(char.IsDigit).ToArray());
        var n = d(no);
        if (n.Length == 0) return null;
        var u = d(ulke);
        var b = d(bolge);
        // Only a 7-digit number is grouped: "5551234" becomes "555 12 34". Other lengths are
        // written as a single run of digits.
        var govde = n.Length == 7 ? $"{n.Substring(0, 3)} {n.Substring(3, 2)} {n.Substring(5)}" : n;
        // With no country code and area code "212", the number "5551234" comes out as "+90 212 555
        // 12 34".
        var parcalar = new List<string> { "+" + (u.Length == 0 ? "90" : u) };
        if (b.Length > 0) parcalar.Add(b);
        parcalar.Add(govde);
        return string.Join(" ", parcalar);
    }

    /// <summary>
    /// Firma+şube kaydından satıcı künyesini kurar; alan sırası: Unvan, Vkn, VergiDairesi,
    /// Adres, Ilce, Il, PostaKodu, Tel, Faks, Email, MersiNo. Boş alanlar yazılmaz.
    /// <paramref name="mersisNoYedek"/>, şubede MersisNo yoksa kullanılır.
    /// Tüm alanlar boşsa null döner.
    /// </summary>
    public static JsonObject? Olustur(MikroFirmaBilgisi? firma, MikroSubeBilgisi? sube, string? mersisNoYedek = null)
    {
        var o = new JsonObject();
        if (firma is not null)
        {
            var unvan = Temiz(firma.Unvan);
            // Unvan2 is appended only when Unvan itself is present, so an Unvan2 on its own never
            // becomes the name.
            if (unvan is not null && !Bos(firma.Unvan2)) unvan = unvan + " " + firma.Unvan2!.Trim();
            Koy(o, "Unvan", unvan);
            Koy(o, "Vkn", Temiz(firma.VergiNo));
            // The office name takes priority; the office code is used only when the name is empty.
            Koy(o, "VergiDairesi", Temiz(firma.VergiDairesiAdi) ?? Temiz(firma.VergiDairesiKodu));
        }
        if (sube is not null)
        {
            Koy(o, "Adres", AdresBirlestir(sube));
            Koy(o, "Ilce", Temiz(sube.Ilce));
            Koy(o, "Il", Temiz(sube.Il));
            Koy(o, "PostaKodu", Temiz(sube.PostaKodu));
            Koy(o, "Tel", TelefonBicimle(sube.TelUlkeKodu, sube.TelBolgeKodu, sube.TelNo1));
            // The fax number reuses the phone's country and area codes, since the branch record
            // keeps no separate codes for fax.
            Koy(o, "Faks", TelefonBicimle(sube.TelUlkeKodu, sube.TelBolgeKodu, sube.Faks));
            Koy(o, "Email", Temiz(sube.Email));
            // The fallback is cleaned the same way, so a "-" passed in as the fallback is also
            // dropped.
            Koy(o, "MersiNo", Temiz(sube.MersisNo) ?? Temiz(mersisNoYedek));
        }
        // An object with no fields becomes null, so callers can tell "no header" apart from an
        // empty header.
        return o.Count > 0 ? o : null;
    }

    /// <summary>Satıcı künyesinden tek satırlık özet: <c>Unvan — VKN x — Il/Ilce</c>.</summary>
    public static string Ozet(JsonObject satici)
    {
        var parcalar = new List<string>();
        if (satici["Unvan"] is { } unvan) parcalar.Add(unvan.ToString());
        if (satici["Vkn"] is { } vkn) parcalar.Add("VKN " + vkn);
        var il = satici["Il"]?.ToString();
        var ilce = satici["Ilce"]?.ToString();
        if (il is not null || ilce is not null)
            parcalar.Add(string.Join("/", new[] { il, ilce }.Where(x => x is not null)!));
        return string.Join(" — ", parcalar);
    }

    private static void Koy(JsonObject o, string ad, string? deger)
    {
        // Null values are never written as JSON null; the key is simply left out.
        if (deger is not null) o[ad] = deger;
    }
}
