/*
 * Options bound from the "WebOdeme" section with POS endpoint, credentials, payment model, login
 * pair and amount bounds defaulting to 1 and 50000; two checks report whether the POS and the
 * login settings are complete.
 */
namespace IsYeriApi.Application.Options;

public class WebOdemeOptions
{
    public const string SectionName = "WebOdeme";

    public bool Aktif { get; set; }

    public string ApiUrl { get; set; } = "https://apipre.akbank.com/api/v1/payment/virtualpos/transaction/process";
    public string? MerchantSafeId { get; set; }
    public string? TerminalSafeId { get; set; }
    public string? SecretKey { get; set; }
    public string? Gateway3D { get; set; }
    public string PaymentModel { get; set; } = "3D_PAY_HOSTING";

    public string? KullaniciAdi { get; set; }
    public string? Sifre { get; set; }

    public decimal MinTutar { get; set; } = 1m;
    public decimal MaxTutar { get; set; } = 50000m;

    /// <summary>
    /// True only when Aktif is set and all four credential strings are non-blank, so a
    /// whitespace-only SecretKey yields false.
    /// </summary>
    public bool YapilandirilmisMi()
        => Aktif
        && !string.IsNullOrWhiteSpace(MerchantSafeId)
        && !string.IsNullOrWhiteSpace(TerminalSafeId)
        && !string.IsNullOrWhiteSpace(SecretKey)
        && !string.IsNullOrWhiteSpace(Gateway3D);

    /// <summary>
    /// Ignores Aktif, so the login pair can count as configured while payments are off.
    /// </summary>
    public bool GirisYapilandirilmisMi()
        => !string.IsNullOrWhiteSpace(KullaniciAdi) && !string.IsNullOrWhiteSpace(Sifre);
}
