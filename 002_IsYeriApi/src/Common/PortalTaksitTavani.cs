namespace IsYeriApi.Common;

/// <summary>
/// Portal müşterisinin taksit tavanı kuralları: genel satır yoksa <see cref="Varsayilan"/>,
/// hiçbir tavan <see cref="UstSinir"/>'ı ve bankanın kendi azamisini aşmaz.
/// </summary>
public static class PortalTaksitTavani
{
    public const int Varsayilan = 4;
    public const int UstSinir = 9;

    /// <summary>Tavanı bankanın azami taksitine ve üst sınıra kırpar; en az 1.</summary>
    public static int Kirp(int tavan, int bankaMaxTaksit)
        => Math.Max(1, Math.Min(Math.Min(tavan, UstSinir), bankaMaxTaksit));
}

/// <summary>
/// Bir portal hesabının süresi dolmamış tavan satırları: genel değer ve banka koduna özel değerler.
/// </summary>
public sealed record PortalTaksitTavanKumesi(int? Genel, IReadOnlyDictionary<string, int> Bankalar)
{
    /// <summary>
    /// Banka-özel satır yalnız kartı basan banka POS bankasıyla aynıysa (acquirerOzel) uygulanır;
    /// yoksa genel satır, o da yoksa varsayılan.
    /// </summary>
    public int Coz(string bankaKodu, bool acquirerOzel)
        => acquirerOzel && Bankalar.TryGetValue(bankaKodu, out var ozel)
            ? ozel
            : Genel ?? PortalTaksitTavani.Varsayilan;
}
