/*
 * Binds the DestekTarama section: an on switch, polling interval, first delay and map timeout in
 * minutes, and a day count.
 */
namespace IsYeriApi.Application.Options;

public sealed class DestekTaramaOptions
{
    public const string SectionName = "DestekTarama";
    public bool Aktif { get; set; } = true;
    public int YoklamaDakika { get; set; } = 10;
    public int IlkBeklemeDakika { get; set; } = 2;
    public int MikroHaritaZamanAsimiDakika { get; set; } = 30;
    public int GunlukGunSayisi { get; set; } = 7;
}
