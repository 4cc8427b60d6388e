/*
 * Record pairing a KullaniciSilmeDurumu with (Kayit, Adet) pairs; Yalnizca builds one whose list
 * is empty rather than null.
 */
namespace IsYeriApi.Application.Interfaces;

public sealed record KullaniciSilmeSonucu(KullaniciSilmeDurumu Durum, IReadOnlyList<(string Kayit, int Adet)> Kayitlar)
{
    public static KullaniciSilmeSonucu Yalnizca(KullaniciSilmeDurumu durum) =>
        new(durum, Array.Empty<(string Kayit, int Adet)>());
}
