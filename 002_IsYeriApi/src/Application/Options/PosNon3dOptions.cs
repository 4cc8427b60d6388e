/*
 * PosNon3d section settings: Aktif defaults to true and TekrarKilitSaniye to 60.
 */
namespace IsYeriApi.Application.Options;

public sealed class PosNon3dOptions
{
    public const string SectionName = "PosNon3d";

    public bool Aktif { get; set; } = true;

    public int TekrarKilitSaniye { get; set; } = 60;
}
