/*
 * Five task states, Yok through Bilinmiyor, valued 0 to 4 in declared order, so reordering them
 * changes their numbers.
 */
namespace IsYeriApi.Application.Interfaces;

public enum GuncelleyiciGorevDurumu
{
    Yok,
    Hazir,
    Calisiyor,
    Kapali,
    Bilinmiyor
}
