/*
 * YeniSeri replaces a series' year, as split by SeriYili.Ayir, with the current year only when the
 * parsed year is older. Devredilir needs no old pending item at or past eskiBaraj, no unlinked
 * items, and at least one new pending item.
 */
namespace IsYeriApi.Common;

public static class EIrsaliyeBarajDevri
{
    public const int YeniBaraj = 1;

    public static string? YeniSeri(string? barajSeri, int buYil)
    {
        if (SeriYili.Ayir(barajSeri) is (var onEk, var yil) && yil < buYil)
            return onEk + SeriYili.Iki(buYil);
        return null;
    }

    public static bool Devredilir(IReadOnlyList<EIrsaliyeAday> eskiBekleyenler, int eskiBaraj, int eskiBaglanmamis, int yeniBekleyen)
        => !eskiBekleyenler.Any(a => a.Sira >= eskiBaraj) && eskiBaglanmamis == 0 && yeniBekleyen > 0;
}
