/*
 * Holds Teklif settings and the checks around them. Oku builds an init-only instance from
 * configuration. Callers then read checked values through SeriGerekli, DepoNoGerekli,
 * GecerlilikMetniBasilacak and GecerliBankalar rather than the raw properties. The Gerekli methods
 * throw TeklifAyarEksikException naming the key, while DepoNoCoz and BankaUyarisi report problems
 * without throwing.
 */
using IsYeriApi.Common;
using Microsoft.Extensions.Configuration;

namespace IsYeriApi.Application.Options;

public sealed class TeklifOptions
{
    public const string SectionName = "Teklif";

    public const string VarsayilanSeri = "TS";

    public const string VarsayilanDepoNo = "1";

    public const string VarsayilanGecerlilikMetni = "BU TEKLİF 1 İŞ GÜNÜ GEÇERLİDİR.";

    public const string SeriAnahtari = "Teklif:Seri";

    public const string DepoNoAnahtari = "Teklif:DepoNo";

    public const string BankalarAnahtari = "Teklif:Bankalar";

    public const int SeriAzamiUzunluk = 20;

    public string Seri { get; init; } = VarsayilanSeri;

    public string DepoNo { get; init; } = VarsayilanDepoNo;

    public string GecerlilikMetni { get; init; } = VarsayilanGecerlilikMetni;

    public List<TeklifBankaHesabi> Bankalar { get; init; } = new();

    public string[] BosSeriKullanicilari { get; init; } = Array.Empty<string>();

    public string[] SaticiBosKullanicilari { get; init; } = Array.Empty<string>();

    public static TeklifOptions Oku(IConfiguration kok)
    {
        AyarBolumu bolum = AyarBolumu.Ac(kok, SectionName);
        // Each bank entry copies Ad and Iban as read, nulls included. A missing list becomes
        // empty, and filtering happens later in GecerliBankalar.
        IReadOnlyList<IConfigurationSection>? bankaBolumleri = bolum.NesneOgeleri(nameof(Bankalar));

        return new TeklifOptions
        {
            Seri = bolum.Metin(nameof(Seri), VarsayilanSeri),
            DepoNo = bolum.Metin(nameof(DepoNo), VarsayilanDepoNo),
            GecerlilikMetni = bolum.Metin(nameof(GecerlilikMetni), VarsayilanGecerlilikMetni),
            Bankalar = bankaBolumleri?
                .Select(static o => new TeklifBankaHesabi
                {
                    Ad = o["Ad"],
                    Iban = o["Iban"]
                })
                .ToList() ?? new List<TeklifBankaHesabi>(),
            BosSeriKullanicilari = bolum.MetinListesi(nameof(BosSeriKullanicilari)),
            SaticiBosKullanicilari = bolum.MetinListesi(nameof(SaticiBosKullanicilari))
        };
    }

    public bool SeriAyarli => !string.IsNullOrWhiteSpace(Seri);

    /// <summary>
    /// A blank series throws, and so does one longer than SeriAzamiUzunluk after trimming;
    /// otherwise the trimmed series is returned.
    /// </summary>
    public string SeriGerekli()
    {
        if (!SeriAyarli)
        {
            throw new TeklifAyarEksikException(SeriAnahtari, "Teklif serisi ayarlanmamış (Teklif:Seri).");
        }

        string deger = Seri.Trim();
        if (deger.Length > SeriAzamiUzunluk)
        {
            throw new TeklifAyarEksikException(
                SeriAnahtari,
                $"Teklif serisi geçersiz ({SeriAnahtari}): en fazla {SeriAzamiUzunluk} karakter olabilir.");
        }

        return deger;
    }

    /// <summary>
    /// Returns false with hata set for blank or non-positive input. NumberStyles.None accepts only
    /// digits after the trim, so "+3" and "1,000" fail, "0" fails the positive check, and "3" gives
    /// 3. depo is reset to 0 on every failure.
    /// </summary>
    public bool DepoNoCoz(out int depo, out string? hata)
    {
        depo = 0;
        if (string.IsNullOrWhiteSpace(DepoNo))
        {
            hata = "Teklif deposu ayarlanmamış (Teklif:DepoNo).";
            return false;
        }

        if (!int.TryParse(DepoNo.Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out depo) || depo <= 0)
        {
            depo = 0;
            hata = "Teklif deposu geçersiz (Teklif:DepoNo): pozitif bir depo numarası olmalı.";
            return false;
        }

        hata = null;
        return true;
    }

    public int DepoNoGerekli()
    {
        if (!DepoNoCoz(out int depo, out string? hata))
        {
            // hata is always set when DepoNoCoz returns false, which the null-forgiving operator
            // relies on.
            throw new TeklifAyarEksikException(DepoNoAnahtari, hata!);
        }

        return depo;
    }

    public string? GecerlilikMetniBasilacak() => string.IsNullOrWhiteSpace(GecerlilikMetni)
        ? null
        : GecerlilikMetni.Trim();

    /// <summary>
    /// Counts only usable entries, so a list whose items all lack Ad or Iban still produces the
    /// warning.
    /// </summary>
    public string? BankaUyarisi() => GecerliBankalar().Count > 0
        ? null
        : "Teklif PDF'inde banka (IBAN) bloğu basılmayacak: Teklif:Bankalar boş ya da ayarlanmamış. "
          + "Müşteriye giden tekliflerde ödeme için IBAN görünmez; firmanın hesaplarını "
          + "Teklif:Bankalar altına { \"Ad\": ..., \"Iban\": ... } olarak yazın.";

    /// <summary>
    /// Skips null entries and those with a blank Ad or Iban, and returns new trimmed copies,
    /// leaving Bankalar unchanged. A null Bankalar gives an empty list.
    /// </summary>
    public IReadOnlyList<TeklifBankaHesabi> GecerliBankalar() => (Bankalar ?? new List<TeklifBankaHesabi>())
        .Where(static b => b is not null && !string.IsNullOrWhiteSpace(b.Ad) && !string.IsNullOrWhiteSpace(b.Iban))
        .Select(static b => new TeklifBankaHesabi
        {
            Ad = b.Ad!.Trim(),
            Iban = b.Iban!.Trim()
        })
        .ToList();
}
