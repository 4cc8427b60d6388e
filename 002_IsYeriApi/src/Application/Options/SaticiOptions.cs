/*
 * Holds thirteen nullable string properties for the Satici section, with no defaults and no checks
 * here, so every reader must cope with null or blank values in any of them.
 */
namespace IsYeriApi.Application.Options;

public class SaticiOptions
{
    public const string SectionName = "Satici";

    public string? Unvan { get; set; }
    public string? Vkn { get; set; }
    public string? VergiDairesi { get; set; }
    public string? Adres { get; set; }
    public string? Ilce { get; set; }
    public string? Il { get; set; }
    public string? PostaKodu { get; set; }
    public string? Tel { get; set; }
    public string? Faks { get; set; }
    public string? Email { get; set; }
    public string? Web { get; set; }
    public string? LogoUrl { get; set; }
    public string? MersiNo { get; set; }
}
