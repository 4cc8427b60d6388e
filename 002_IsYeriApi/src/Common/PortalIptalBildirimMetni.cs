/*
 * Builds the title, push type, audit name and body for a customer cancelling an order line from
 * the portal.
 */
namespace IsYeriApi.Common;

public static class PortalIptalBildirimMetni
{
    public const string Baslik = "Müşteri sipariş iptal etti";

    public const string PushTipi = "portal_siparis_iptal";

    /// <summary>
    /// A blank name becomes "müşteri", and the result with the "Portal: " prefix is cut to 64
    /// characters.
    /// </summary>
    public static string AuditAdi(string? ad)
    {
        var temiz = (ad ?? string.Empty).Trim();
        if (temiz.Length == 0) temiz = "müşteri";
        var cariAd = "Portal: " + temiz;
        return cariAd.Length > 64 ? cariAd[..64] : cariAd;
    }
    public static string Govde(
        string? cariUnvan,
        int kalemSayisi,
        string? stokAdi,
        double acikMiktar,
        string? birimAdi,
        string? belgeNo,
        string? seri,
        int sira)
    {
        var unvan = string.IsNullOrWhiteSpace(cariUnvan) ? "Müşteri" : cariUnvan.Trim();
        var evrak = " (" + PortalBildirimBicimi.EvrakNo(belgeNo, seri, sira) + ")";

        // Several lines give only the count. A single line names the stock, or "1 kalemi", and
        // adds quantity and unit when the quantity is positive, e.g. "Ali — Vida 2,50 kg iptal
        // etti. (A-12)".
        if (kalemSayisi > 1)
            return $"{unvan} — {kalemSayisi} kalemi iptal etti.{evrak}";

        var kalem = string.IsNullOrWhiteSpace(stokAdi) ? "1 kalemi" : stokAdi.Trim();
        var miktarEki = acikMiktar > 0
            ? " " + PortalBildirimBicimi.Miktar(acikMiktar)
                  + (string.IsNullOrWhiteSpace(birimAdi) ? string.Empty : " " + birimAdi!.Trim())
            : string.Empty;

        return $"{unvan} — {kalem}{miktarEki} iptal etti.{evrak}";
    }
}
