/*
 * Eight outcomes, Kapali through Hata, for one FisYenileme attempt; the members have no explicit
 * values, so they take 0 to 7 in declared order.
 */
namespace IsYeriApi.Application.Interfaces;

public enum FisYenilemeDurumu
{
    Kapali,
    Atlandi,
    Uretilemedi,
    ZatenGuncel,
    HesapFarkli,
    Farkli,
    Yenilendi,
    Hata
}
