/*
 * Holds stock settings. Oku binds everything except the two depot lists and resolves those by
 * hand. AcikMi combines the AcmaAcik switch with one fixed scope.
 */
using IsYeriApi.Common;
using Microsoft.Extensions.Configuration;

namespace IsYeriApi.Application.Options;

public class StokOptions
{
    public const string SectionName = "Stok";

    public static readonly IReadOnlyList<int> LorrelinBakiyeDepolari = [1];
    public static readonly IReadOnlyList<int> LorrelinHareketDepolari = [1, 10, 11, 12, 13];
    public static readonly IReadOnlyList<int> UrunBakiyeDepolari = [1];

    public int[] BakiyeDepolari { get; set; } = [.. LorrelinBakiyeDepolari];
    public int[] HareketDepolari { get; set; } = [.. LorrelinHareketDepolari];
    public int GelecekSiparisGunSiniri { get; set; } = 180;

    public bool AcmaAcik { get; set; }

    /// <summary>
    /// The scope test is an exact, case-sensitive match, so any other spelling depends on AcmaAcik
    /// alone.
    /// </summary>
    public bool AcikMi(string scope) => AcmaAcik || scope == "sales:gelistirici";

    public string[]? Birimler { get; set; }

    public StokKdvSecenegiAyari[]? KdvSecenekleri { get; set; }

    public static StokOptions Oku(IConfiguration kok)
    {
        StokOptions ayar = new();
        AyarOkuma.HaricBagla(kok.GetSection(SectionName), ayar, ["BakiyeDepolari", "HareketDepolari"]);
        AyarBolumu bolum = AyarBolumu.Ac(kok, SectionName);
        // Order matters here: HareketDepolari falls back to a copy of BakiyeDepolari, so
        // BakiyeDepolari must be resolved first. Without VarsayilanGecerli or the key,
        // UrunBakiyeDepolari is used.
        ayar.BakiyeDepolari = bolum.VarsayilanGecerli || bolum.VarMi(nameof(BakiyeDepolari))
            ? [.. bolum.SayiListesi(nameof(BakiyeDepolari), LorrelinBakiyeDepolari)]
            : [.. UrunBakiyeDepolari];
        ayar.HareketDepolari = bolum.VarsayilanGecerli || bolum.VarMi(nameof(HareketDepolari))
            ? [.. bolum.SayiListesi(nameof(HareketDepolari), LorrelinHareketDepolari)]
            : [.. ayar.BakiyeDepolari];
        return ayar;
    }
}

public class StokKdvSecenegiAyari
{
    public int Oran { get; set; }

    public string? MuhGrupKodu { get; set; }
}
