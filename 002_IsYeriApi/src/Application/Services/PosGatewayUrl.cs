namespace IsYeriApi.Application.Services;

/// <summary>
/// Sanal POS gateway URL'leri arası dönüşüm; kayıtlı GatewayUrl'den her bankanın
/// ilgili uç noktası türetilir.
/// </summary>
public static class PosGatewayUrl
{
    private const StringComparison OIC = StringComparison.OrdinalIgnoreCase;
    private const string KuveytPaySon = "/ThreeDModelPayGate";
    private const string KuveytProvizyonSon = "/ThreeDModelProvisionGate";

    public static string QnbXmlGate(string gatewayUrl)
        => gatewayUrl.Replace("3DHost.aspx", "XMLGate.aspx", OIC);

    public static string Qnb3dHost(string gatewayUrl)
        => gatewayUrl.Replace("XMLGate.aspx", "3DHost.aspx", OIC)
                     .Replace("XmlGate.aspx", "3DHost.aspx", OIC);

    /// <summary>
    /// Turns either the 3DHost or the XMLGate form into Default.aspx; an address with neither stays
    /// as given.
    /// </summary>
    public static string Qnb3dPay(string gatewayUrl)
        => gatewayUrl.Replace("3DHost.aspx", "Default.aspx", OIC)
                     .Replace("XMLGate.aspx", "Default.aspx", OIC)
                     .Replace("XmlGate.aspx", "Default.aspx", OIC);

    /// <summary>Akbank S2S işlem uç noktası; test ortamı GatewayUrl'den anlaşılır.</summary>
    public static string AkbankS2s(string gatewayUrl)
    {
        // Any GatewayUrl containing "gatewaypre" or "pre.akbank" selects the pre-production API
        // host.
        var pre = gatewayUrl.Contains("gatewaypre", OIC) || gatewayUrl.Contains("pre.akbank", OIC);
        return (pre ? "https://apipre.akbank.com" : "https://api.akbank.com")
               + "/api/v1/payment/virtualpos/transaction/process";
    }

    /// <summary>
    /// GatewayUrl'in sonundaki / ve ödeme ya da provizyon yolu atılarak taban adres bulunur.
    /// </summary>
    private static string KuveytTaban(string gatewayUrl)
    {
        // Trailing slashes are removed first, so ".../ThreeDModelPayGate/" still matches the
        // suffix.
        var g = gatewayUrl.Trim().TrimEnd('/');
        foreach (var sonek in new[] { KuveytPaySon, KuveytProvizyonSon })
            if (g.EndsWith(sonek, OIC)) return g[..^sonek.Length];
        return g;
    }

    public static string KuveytPay(string gatewayUrl)
        => $"{KuveytTaban(gatewayUrl)}{KuveytPaySon}";

    public static string KuveytProvizyon(string gatewayUrl)
        => $"{KuveytTaban(gatewayUrl)}{KuveytProvizyonSon}";

    public static string KuveytSoap(string gatewayUrl)
    {
        // GatewayUrl test ortamını gösteriyorsa test SOAP host'u kullanılır.
        var test = gatewayUrl.Contains("boatest", OIC);
        return (test ? "https://boatest.kuveytturk.com.tr" : "https://boa.kuveytturk.com.tr")
               + "/BOA.Integration.WCFService/BOA.Integration.VirtualPos/VirtualPosService.svc/Basic";
    }
}
