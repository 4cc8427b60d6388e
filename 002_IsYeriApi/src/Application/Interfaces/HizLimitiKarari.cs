namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// With Limit 5, IlkRed is true only when a rejected request has Sayac 6.
/// </summary>
public sealed record HizLimitiKarari(bool Izinli, int Sayac, int Limit, TimeSpan Kalan)
{
    // Limit aşıldıktan sonraki ilk reddedilen istek.
    public bool IlkRed => !Izinli && Sayac == Limit + 1;
}
