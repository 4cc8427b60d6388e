/*
 * Parses a UBL invoice or despatch XML string and pulls summary fields from the root element's
 * direct children, returning null when the text is not well-formed XML. Only immediate children of
 * the root are read, so values nested deeper are not found.
 */
using System.Xml.Linq;

namespace IsYeriApi.Application.Services;

/// <summary>
/// e-fatura/e-irsaliye UBL içeriğinden özet alanlarını
/// (BelgeNo/Tarih/Tutar/Döviz/KalemSayisi) çıkarır. Namespace-duyarlı erişim;
/// parse edilemezse <c>null</c> döner.
/// </summary>
public static class GelenBelgeXmlOzetleyici
{
    private static readonly XNamespace Cbc =
        "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private static readonly XNamespace Cac =
        "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";

    public static GelenBelgeXmlOzet? Ozetle(string xml)
    {
        XElement kok;
        try
        {
            kok = XDocument.Parse(xml).Root
                  ?? throw new InvalidOperationException();
        }
        catch (Exception)
        {
            return null;
        }

        var belgeNo = kok.Element(Cbc + "ID")?.Value.Trim();
        var tarih = kok.Element(Cbc + "IssueDate")?.Value.Trim();

        // e-Fatura'da satırlar cac:InvoiceLine, e-İrsaliye'de cac:DespatchLine
        // adlı; iki aileyi ayrı say.
        var kalemSayisi = kok.Elements(Cac + "InvoiceLine").Count();
        // Invoice lines take precedence; despatch lines are counted only when no InvoiceLine
        // element exists.
        if (kalemSayisi == 0)
            kalemSayisi = kok.Elements(Cac + "DespatchLine").Count();

        decimal? tutar = null;
        var doviz = kok.Element(Cbc + "DocumentCurrencyCode")?.Value.Trim();
        var odenecek = kok.Element(Cac + "LegalMonetaryTotal")
            ?.Element(Cbc + "PayableAmount");
        if (odenecek is not null)
        {
            // Invariant culture with NumberStyles.Number reads "1,234.50" as 1234.50; an
            // unparseable amount leaves Tutar null, but the currency is still read below.
            if (decimal.TryParse(odenecek.Value,
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var deger))
            {
                tutar = deger;
            }
            // When present, the currencyID attribute on PayableAmount overrides
            // DocumentCurrencyCode.
            doviz = odenecek.Attribute("currencyID")?.Value?.Trim() ?? doviz;
        }

        // Blank strings and a line count of zero are reported as null rather than as empty text or
        // 0.
        return new GelenBelgeXmlOzet(
            string.IsNullOrWhiteSpace(belgeNo) ? null : belgeNo,
            string.IsNullOrWhiteSpace(tarih) ? null : tarih,
            tutar,
            string.IsNullOrWhiteSpace(doviz) ? null : doviz,
            kalemSayisi > 0 ? kalemSayisi : null);
    }
}

/// <summary>UBL belgesinden çıkarılan özet alanlar.</summary>
public sealed record GelenBelgeXmlOzet(
    string? BelgeNo, string? Tarih, decimal? Tutar, string? Doviz, int? KalemSayisi);
