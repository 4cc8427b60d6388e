/*
 * Settings bound from the "NabizUyari" section, enabled by default, with a run interval, a start
 * delay and thresholds whose unit is in each name.
 */
namespace IsYeriApi.Application.Options;
public sealed class NabizUyariOptions
{
    public const string SectionName = "NabizUyari";
    public bool Aktif { get; init; } = true;
    public int KosuAraligiDakika { get; init; } = 5;
    public int AcilisGecikmesiDakika { get; init; } = 5;
    public int SessizlikEsigiDakika { get; init; } = 45;
    public int SunucuHatasiEsigi { get; init; } = 5;
    public int ElleDuraklamaHatirlatmaSaat { get; init; } = 4;
    public int GibNoPenceresiSaat { get; init; } = 24;
    public int FaturaDurgunlukSaat { get; init; } = 3;
    public int FaturaKayitsizDakika { get; init; } = 10;
}
