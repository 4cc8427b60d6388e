namespace IsYeriApi.Contracts.Belge;

/// <summary>
/// Belgenin cari kodu taşıma desteği. Accepts Fatura/Irsaliye/
/// Siparis/Makbuz/Dekont — tür string'i büyük harf normalize
/// edilmiş beklenir.
/// </summary>
public static class BelgeCariTuru
{
    public const string Fatura = "FATURA";
    public const string Irsaliye = "IRSALIYE";
    public const string Makbuz = "MAKBUZ";
    public const string Dekont = "DEKONT";
    public const string Siparis = "SIPARIS";

    /// <summary>
    /// Case-sensitive exact match against the five constants, so "fatura" and null both return
    /// false; upper-case first.
    /// </summary>
    public static bool Gecerli(string tur) =>
        tur == Fatura || tur == Irsaliye || tur == Makbuz || tur == Dekont || tur == Siparis;
}

/// <summary>
/// Tur is expected to pass BelgeCariTuru.Gecerli.
/// </summary>
public sealed record BelgeCariTasimaIstek(
    string Tur,           /* BelgeCariTuru */
    int EvrakTip,
    string Seri,
    int Sira,
    string YeniCariKod);

/// <summary>
/// Hedef cari özeti.
/// </summary>
public sealed record BelgeCariTasimaHedef(
    string Kod,
    string Unvan,
    string MuhKod);

/// <summary>
/// Taşımadan etkilenen kayıt sayıları.
/// </summary>
public sealed record BelgeCariTasimaEtki
{
    public int CariHareket { get; init; }
    public int StokHareket { get; init; }
    public int Portfoy { get; init; }
    public int Siparis { get; init; }
    public int AppKopya { get; init; }

    /// <summary>
    /// Computed on every read, not stored; e.g. 3 + 2 + 0 + 1 + 0 gives 6.
    /// </summary>
    public int Toplam =>
        CariHareket + StokHareket + Portfoy + Siparis + AppKopya;
}
