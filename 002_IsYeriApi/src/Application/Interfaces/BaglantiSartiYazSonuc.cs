/*
 * Lists the three results a BaglantiSarti write can report: Kaydedildi, Silindi and TabloYok.
 */
namespace IsYeriApi.Application.Interfaces;

public enum BaglantiSartiYazSonuc
{
    Kaydedildi,
    Silindi,
    TabloYok
}
