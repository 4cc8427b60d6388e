using System.Text;
using System.Text.Json.Nodes;

namespace IsYeriApi.Application.Services.DestekTarama;

/// <summary>Bir taramada bulunanın ağırlığı.</summary>
public enum BulguSeviyesi
{
    Bilgi,
    Uyari,
    Sorun,
}

/// <summary>Tek bir bulgu: seviye, ne görüldüğü ve varsa ne yapılacağı.</summary>
public sealed record TaramaBulgusu(string Bolum, BulguSeviyesi Seviye, string Mesaj, string? Oneri);

/// <summary>
/// Taramanın bir bölümü: rapor satırları (maskelenmiş), veri ağacı ve bulgular.
/// </summary>
public sealed class Bolum
{
    private readonly List<string> satirlar = [];

    public Bolum(string ad, string baslik)
    {
        Ad = ad;
        Baslik = baslik;
    }

    public string Ad { get; }
    public string Baslik { get; }
    public JsonObject Veri { get; } = new();
    public List<TaramaBulgusu> Bulgular { get; } = [];
    public IReadOnlyList<string> Satirlar => satirlar;

    /// <summary>Değeri veri ağacına yazar, "etiket: değer" satırını rapora ekler.</summary>
    public void Alan(string anahtar, object? deger, string etiket)
    {
        Veri[anahtar] = deger switch
        {
            null => null,
            string m => m,
            bool d => d,
            int i => i,
            long l => l,
            double o => o,
            decimal o => o,
            _ => TaramaSql.Metin(deger),
        };
        Satir(etiket + ": " + TaramaSql.Metin(deger));
    }

    /// <summary>Maskelenerek eklenen rapor satırı.</summary>
    public void Satir(string metin) => satirlar.Add(DestekMaskesi.Metin(metin));

    /// <summary>Olduğu gibi eklenen satır (zaten maskesiz gösterilecek betik metni gibi).</summary>
    public void HamSatir(string metin) => satirlar.Add(metin);

    public void VeriyeYaz(string anahtar, JsonNode? dugum) => Veri[anahtar] = dugum;

    public void Bulgu(BulguSeviyesi seviye, string mesaj, string? oneri)
    {
        Bulgular.Add(new TaramaBulgusu(Ad, seviye, DestekMaskesi.Metin(mesaj), oneri));
        Satir("[" + seviye.ToString().ToUpperInvariant() + "] " + mesaj);
    }

    /// <summary>Bölüm koşamadı: neden veri ağacına ve rapora yazılır.</summary>
    public void Olculemedi(string neden)
    {
        Veri["olculemedi"] = DestekMaskesi.MetinTekSatir(neden, 300);
        Satir("(ölçülemedi: " + neden + ")");
    }
}

/// <summary>
/// Bir taramanın tamamı: bölümler sırayla koşar, her biri kendi süre bütçesiyle; düşen ya da süresi
/// dolan bölüm ölçülemedi olarak kalır, tarama sürer.
/// </summary>
public sealed class TaramaParcasi
{
    private readonly StringBuilder rapor = new();

    public TaramaParcasi(string ad, string baslik)
    {
        Ad = ad;
        Baslik = baslik;
        rapor.Append(baslik).Append('\n');
    }

    public string Ad { get; }
    public string Baslik { get; }
    public JsonObject Ozet { get; } = new();
    public JsonObject Veri { get; } = new();
    public List<TaramaBulgusu> Bulgular { get; } = [];
    public string Rapor => rapor.ToString();

    public async Task BolumKosAsync(string ad, string baslik, Func<Bolum, CancellationToken, Task> is_, TimeSpan butce, CancellationToken ct)
    {
        var b = new Bolum(ad, baslik);
        using var sure = CancellationTokenSource.CreateLinkedTokenSource(ct);
        sure.CancelAfter(butce);
        try
        {
            await is_(b, sure.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            b.Olculemedi($"süre doldu ({(int)butce.TotalSeconds} sn)");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            b.Olculemedi(TaramaSql.HataMetni(ex));
        }

        rapor.Append('\n').Append("== ").Append(baslik).Append(" ==\n");
        foreach (var satir in b.Satirlar)
            rapor.Append(satir).Append('\n');
        Veri[ad] = b.Veri;
        Bulgular.AddRange(b.Bulgular);
    }

    /// <summary>Metni UTF-8 olarak en çok <paramref name="azamiBayt"/> bayta kırpar.</summary>
    public static string Kirp(string metin, int azamiBayt)
    {
        if (Encoding.UTF8.GetByteCount(metin) <= azamiBayt)
            return metin;
        const string ek = "\n[... kırpıldı ...]";
        var uzunluk = Math.Min(metin.Length, Math.Max(0, azamiBayt - ek.Length));
        while (uzunluk > 0 && Encoding.UTF8.GetByteCount(metin.AsSpan(0, uzunluk)) > azamiBayt - ek.Length)
            uzunluk--;
        return metin[..uzunluk] + ek;
    }
}
