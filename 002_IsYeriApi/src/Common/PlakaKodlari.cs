using System.Globalization;

namespace IsYeriApi.Common;

/// <summary>
/// Türkiye'nin 81 ili, plaka koduyla. Plaka iki hanelidir ("06"); Mikro'ya il adı tr-TR büyük
/// harfle yazılır.
/// </summary>
public static class PlakaKodlari
{
    /// <summary>Bir il: iki haneli plaka, görünen ad ve karta yazılan Mikro adı.</summary>
    public sealed record Il(string Plaka, string Ad, string MikroAdi);

    private static readonly string[] Adlar =
    [
        "Adana", "Adıyaman", "Afyonkarahisar", "Ağrı", "Amasya", "Ankara", "Antalya", "Artvin", "Aydın", "Balıkesir",
        "Bilecik", "Bingöl", "Bitlis", "Bolu", "Burdur", "Bursa", "Çanakkale", "Çankırı", "Çorum", "Denizli",
        "Diyarbakır", "Edirne", "Elazığ", "Erzincan", "Erzurum", "Eskişehir", "Gaziantep", "Giresun", "Gümüşhane", "Hakkari",
        "Hatay", "Isparta", "Mersin", "İstanbul", "İzmir", "Kars", "Kastamonu", "Kayseri", "Kırklareli", "Kırşehir",
        "Kocaeli", "Konya", "Kütahya", "Malatya", "Manisa", "Kahramanmaraş", "Mardin", "Muğla", "Muş", "Nevşehir",
        "Niğde", "Ordu", "Rize", "Sakarya", "Samsun", "Siirt", "Sinop", "Sivas", "Tekirdağ", "Tokat",
        "Trabzon", "Tunceli", "Şanlıurfa", "Uşak", "Van", "Yozgat", "Zonguldak", "Aksaray", "Bayburt", "Karaman",
        "Kırıkkale", "Batman", "Şırnak", "Bartın", "Ardahan", "Iğdır", "Yalova", "Karabük", "Kilis", "Osmaniye",
        "Düzce",
    ];

    /// <summary>Plaka sırasıyla 01–81.</summary>
    public static readonly IReadOnlyList<Il> Tumu = Adlar
        .Select((ad, i) => new Il((i + 1).ToString("00", CultureInfo.InvariantCulture), ad, ad.ToUpper(CultureInfo.GetCultureInfo("tr-TR"))))
        .ToArray();

    /// <summary>
    /// Boşlukları atar ve tek haneli plakayı sıfırla doldurur ("6" → "06"); rakam dışı girdi
    /// olduğu gibi (kırpılmış) döner.
    /// </summary>
    public static string Normalize(string? plaka)
    {
        var temiz = (plaka ?? string.Empty).Trim();
        return temiz.Length == 1 && char.IsAsciiDigit(temiz[0]) ? "0" + temiz : temiz;
    }

    /// <summary>Plakanın ili; bilinmeyen ya da boş plaka için null.</summary>
    public static Il? Bul(string? plaka)
    {
        var kod = Normalize(plaka);
        return Tumu.FirstOrDefault(il => il.Plaka == kod);
    }
}
