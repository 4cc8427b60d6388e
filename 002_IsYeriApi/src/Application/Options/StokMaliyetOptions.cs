/*
 * Builds StokMaliyetOptions through Oku. It first binds the plain settings, then reads the depot
 * list, the KarNotr code lists and the Enabled flag by hand. Whenever the flag is missing or
 * unreadable, or the depot list comes out empty, the sync stays switched off and KapaliNedeni
 * explains why.
 */
using IsYeriApi.Common;
using Microsoft.Extensions.Configuration;

namespace IsYeriApi.Application.Options;

public sealed class StokMaliyetOptions
{
    public const string SectionName = "StokMaliyet";

    public const string EnabledAnahtari = SectionName + ":Enabled";
    public const string DahilDepolarAnahtari = SectionName + ":DahilDepolar";

    /// <summary>
    /// These lists are copied into DahilDepolar and the two code lists as defaults, and Oku also
    /// passes them as fallbacks.
    /// </summary>
    public static readonly IReadOnlyList<int> LorrelinDahilDepolar = [1, 10, 11, 12, 13];

    public static readonly IReadOnlyList<string> LorrelinKarNotrStokKodlari = ["PALET"];

    public static readonly IReadOnlyList<string> LorrelinKarNotrStokKodOnekleri = ["MUHASEBE"];

    public bool Enabled { get; set; } = true;

    public string? KapaliNedeni { get; set; }

    public decimal PlasiyerMaliyetMarjiYuzde { get; init; } = 5m;

    public decimal MaliyetsizSatisVarsayilanKarYuzde { get; init; } = 10m;

    public string[] KarNotrStokKodlari { get; set; } = [.. LorrelinKarNotrStokKodlari];

    public string[] KarNotrStokKodOnekleri { get; set; } = [.. LorrelinKarNotrStokKodOnekleri];

    public int SyncIntervalMinutes { get; init; } = 10;

    public int SyncStartupDelayMinutes { get; init; } = 3;

    public int BootstrapBatchSize { get; init; } = 5000;

    public int ReconcileGeriDonusGun { get; init; } = 180;

    public int[] DahilDepolar { get; set; } = [.. LorrelinDahilDepolar];

    public int BeyazKagitHaricGunSayisi { get; init; } = 14;

    public static StokMaliyetOptions Oku(IConfiguration kok)
    {
        StokMaliyetOptions ayar = new();

        IConfigurationSection bolum = kok.GetSection(SectionName);
        // The four names passed here are assigned explicitly below, so any value the first binding
        // gives them is overwritten.
        AyarOkuma.HaricBagla(
            bolum,
            ayar,
            [nameof(Enabled), nameof(DahilDepolar), nameof(KarNotrStokKodlari), nameof(KarNotrStokKodOnekleri)]);

        AyarBolumu b = AyarBolumu.Ac(kok, SectionName);

        ayar.DahilDepolar = [.. b.SayiListesi(nameof(DahilDepolar), LorrelinDahilDepolar)];
        ayar.KarNotrStokKodlari = b.MetinListesi(nameof(KarNotrStokKodlari), LorrelinKarNotrStokKodlari);
        ayar.KarNotrStokKodOnekleri = b.MetinListesi(nameof(KarNotrStokKodOnekleri), LorrelinKarNotrStokKodOnekleri);

        // A null result means Enabled could not be read as a flag. It then counts as false, and
        // VarMi picks the message: present but unparseable, or absent. If the flag parsed, even as
        // false, KapaliNedeni stays null unless the depot check below switches the sync off.
        bool? enabled = b.Bayrak(nameof(Enabled), teknoVarsayilani: true);
        ayar.Enabled = enabled ?? false;
        ayar.KapaliNedeni = enabled is not null
            ? null
            : b.VarMi(nameof(Enabled))
                ? $"{EnabledAnahtari} değeri geçersiz ya da boş (\"{bolum[nameof(Enabled)]}\"); " +
                  "true/false olmalı. Senkron KAPALI sayılıyor."
                : $"{EnabledAnahtari} ayarlanmamış (ürün kurulumunda ya da boş yazılmış bölümde eksik " +
                  "anahtar Lorrelin varsayılanını almaz). Senkron KAPALI sayılıyor.";

        // A switched-on sync with no depots is turned off. DoluYazilmis tells a written list that
        // produced nothing apart from one left empty or unset.
        if (ayar.Enabled && ayar.DahilDepolar.Length == 0)
        {
            ayar.Enabled = false;
            ayar.KapaliNedeni = b.DoluYazilmis(nameof(DahilDepolar))
                ? $"{DahilDepolarAnahtari} geçersiz (tam sayı olmayan öğe var); Mikro depo numaraları " +
                  "dizisi olmalı, ör. [ 1, 2 ]. Senkron KAPALI sayılıyor."
                : $"{DahilDepolarAnahtari} ayarlanmamış (boş ya da ürün kurulumunda yazılmamış); " +
                  "başka bir kurulumun depo listesi kullanılmaz. Senkron KAPALI sayılıyor.";
        }

        return ayar;
    }
}
