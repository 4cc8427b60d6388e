/*
 * Options bound from the "UzakAyar" section: a switch that is on by default, plus two minute
 * values defaulting to 10 and 1.
 */
namespace IsYeriApi.Application.Options;

public sealed class UzakAyarOptions
{
    public const string SectionName = "UzakAyar";

    public bool Acik { get; set; } = true;

    public int YoklamaDakika { get; set; } = 10;

    public int IlkBeklemeDakika { get; set; } = 1;
}
