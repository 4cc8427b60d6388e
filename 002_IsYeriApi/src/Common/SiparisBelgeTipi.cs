namespace IsYeriApi.Common;

/// <summary>
/// Mikro SIPARISLER sip_tip/sip_cins kanonu. Normal alınan sipariş belgeleri sip_tip=0,
/// sip_cins=0'dır.
/// </summary>
public static class SiparisBelgeTipi
{
    /// <summary>
    /// The sip_tip value that Kosul and KosulFor filter on.
    /// </summary>
    public const int Alinan = 0;
    public const int Verilen = 1;
    public const int NormalCins = 0;
    /// <summary>
    /// Must stay equal to KosulFor without an alias. Its literals duplicate Alinan and NormalCins.
    /// </summary>
    public const string Kosul = "sip_tip = 0 AND sip_cins = 0";

    /// <summary>Join'li sorgularda tablo bazlı tek belge küme tanımı.</summary>
    public static string KosulFor(string alias)
        => $"{alias}.sip_tip = {Alinan} AND {alias}.sip_cins = {NormalCins}";

    /// <summary>
    /// Verilen (sip_tip=1) normal (sip_cins=0) belge koşulu.
    /// </summary>
    public static string VerilenKosulFor(string alias)
        => $"{alias}.sip_tip = {Verilen} AND {alias}.sip_cins = {NormalCins}";
}
