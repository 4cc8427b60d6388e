using System.Reflection;
using System.Text;
using IsYeriApi.Common;

namespace IsYeriApi.Application.Services.DestekTarama;

/// <summary>SQL konsolunun hazır sorgu seti: ad, başlık, ham metin ve GO ile ayrılmış sorgular.</summary>
public sealed record SorguSeti(string Ad, string Baslik, string Metin, IReadOnlyList<string> Sorgular);

/// <summary>
/// Derleme kümesine gömülü sorgu setleri (<c>IsYeriApi.SorguSetleri.&lt;ad&gt;.sql</c>). İlk satırdaki
/// <c>--</c> yorumu setin başlığıdır.
/// </summary>
public static class SorguSetleri
{
    private const string Onek = "IsYeriApi.SorguSetleri.";

    public static IReadOnlyList<SorguSeti> Gomulu()
    {
        var kume = typeof(SorguSetleri).Assembly;
        var liste = new List<SorguSeti>();
        foreach (var kaynak in kume.GetManifestResourceNames().Where(n => n.StartsWith(Onek, StringComparison.Ordinal) && n.EndsWith(".sql", StringComparison.Ordinal)).Order(StringComparer.Ordinal))
        {
            using var akim = kume.GetManifestResourceStream(kaynak)!;
            using var okuyucu = new StreamReader(akim, Encoding.UTF8);
            var metin = okuyucu.ReadToEnd();
            var ad = kaynak[Onek.Length..^".sql".Length];
            var ilk = metin.Split('\n')[0].Trim();
            var baslik = ilk.StartsWith("--", StringComparison.Ordinal) ? ilk[2..].Trim() : ad;
            liste.Add(new SorguSeti(ad, baslik, metin, SemaBetikleri.GoAyir(metin)));
        }
        return liste;
    }
}
