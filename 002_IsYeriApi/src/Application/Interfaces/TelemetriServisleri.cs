/*
 * Defines immutable records passed across service interfaces: a client event entry, a request and
 * result pair for one document identified by Seri and Sira, a settings snapshot of flags and an
 * optional earliest date, and a candidate document.
 */
using System;

namespace IsYeriApi.Application.Interfaces
{
    public sealed record EventLogKayit(
        int KullaniciId,
        string? OturumId,
        string AppId,
        string Tip,
        string Ekran,
        string? Hedef,
        int? SureMs,
        string? EkVeriJson,
        DateTime? ZamanClientUtc,
        string? AppVersion,
        string? Platform);
    /// <summary>
    /// Fark may be left out and then stays null.
    /// </summary>
    public sealed record FisYenilemeSonucu(
        FisYenilemeDurumu Durum,
        string Mesaj,
        string? Fark = null)
    {
        /// <summary>
        /// True only for ZatenGuncel and Yenilendi; every other Durum value gives false.
        /// </summary>
        public bool Guncel => Durum is FisYenilemeDurumu.ZatenGuncel or FisYenilemeDurumu.Yenilendi;
    }

    /// Tek belge için ortak fiş yenileme isteği.
    public sealed record FisYenilemeIstegi(
        string Seri,
        int Sira,
        short MikroKullaniciNo,
        string Kaynak,
        bool Yaz,                  // false = dry-run
        string? CariKod = null,
        DateTime? Tarih = null,
        bool GonderilmisIzni = false,
        bool HesapFarkiDahil = false);

    public sealed record FisAyari(
        bool Aktif,
        DateTime? EnEskiTarih,
        bool TabloVar,
        bool LogVar);

    public sealed record FisAday(
        string Seri,
        int Sira,
        string CariKod,
        DateTime Tarih);
}
