/*
 * Options class holding an optional account name and IBAN, both null by default.
 */
namespace IsYeriApi.Application.Options;

public sealed class TeklifBankaHesabi
{
    public string? Ad { get; set; }
    public string? Iban { get; set; }
}
