/*
 * Binds the FaturaBankasi section; Gecerli requires a non-blank bank name and IBAN, and the
 * currency is optional.
 */
namespace IsYeriApi.Application.Options;

public class FaturaBankasiOptions
{
    public const string SectionName = "FaturaBankasi";
    public string? BankaAdi { get; set; }
    public string? Iban { get; set; }
    public string? ParaBirimi { get; set; }

    public bool Gecerli() =>
        !string.IsNullOrWhiteSpace(BankaAdi) && !string.IsNullOrWhiteSpace(Iban);
}
