namespace IsYeriApi.Common;

public static class PortalSiparisBildirimMetni
{
    /// <summary>
    /// Builds the body like the cancel notice: more than one line shows only the count, a single
    /// line shows item, quantity and unit; the grand total is added when positive.
    /// </summary>
    public static string Govde(
        string? cariUnvan,
        int kalemSayisi,
        string? stokAdi,
        decimal miktar,
        string? birimAdi,
        decimal genelToplam,
        string? belgeNo,
        string? seri,
        int sira)
    {
        var unvan = string.IsNullOrWhiteSpace(cariUnvan) ? "Müşteri" : cariUnvan.Trim();
        var evrak = " (" + PortalBildirimBicimi.EvrakNo(belgeNo, seri, sira) + ")";
        var toplam = genelToplam > 0 ? $", toplam {genelToplam.ToString("N2", TrKultur)} TL" : string.Empty;

        if (kalemSayisi > 1)
            return $"{unvan} — {kalemSayisi} kalem sipariş verdi{toplam}.{evrak}";

        var kalem = string.IsNullOrWhiteSpace(stokAdi) ? "1 kalem" : stokAdi.Trim();
        var miktarEki = miktar > 0
            ? " " + PortalBildirimBicimi.Miktar(miktar)
                  + (string.IsNullOrWhiteSpace(birimAdi) ? string.Empty : " " + birimAdi!.Trim())
            : string.Empty;

        return $"{unvan} — {kalem}{miktarEki} sipariş verdi{toplam}.{evrak}";
    }

    private static readonly System.Globalization.CultureInfo TrKultur =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
}
