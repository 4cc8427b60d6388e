namespace IsYeriApi.Common;

/// <summary>
/// Bir subenin e-Fatura ve e-Arsiv icin GIB seri sablonlari.
/// </summary>
public sealed record FaturaSubeSerisi(
    int Sube,
    string Ad,
    string EFaturaSablon,
    string EArsivSablon)
{
    /// <summary>Sube adi; bos ise "Şube N".</summary>
    public string Etiket => string.IsNullOrWhiteSpace(Ad) ? $"Şube {Sube}" : Ad.Trim();
}

/// <summary>Firmanin subelere gore GIB seri desenleri.</summary>
public sealed class FaturaSubeSeriEslemesi
{
    public FaturaSubeSeriEslemesi(IReadOnlyList<FaturaSubeSerisi> subeler)
    {
        // The list is copied, so later changes to the caller's list do not affect this mapping.
        Subeler = [.. subeler];
    }

    public IReadOnlyList<FaturaSubeSerisi> Subeler { get; }

    /// <summary>Hic sube tanimli degil.</summary>
    public bool Bos => Subeler.Count == 0;

    /// <summary>Kullaniciya gosterilen belge turu adi.</summary>
    public static string TurAdi(bool eFatura) => eFatura ? "e-Fatura" : "e-Arşiv";

    /// <summary>Serinin ait oldugu (sube, eFatura?) cifti; seri cozulemezse ya da hicbir
    /// sablonla eslesmezse null.</summary>
    public (FaturaSubeSerisi Sube, bool EFatura)? SerininSahibi(string? seri)
    {
        // Null input is treated as empty, which fails year parsing and returns null.
        var s = (seri ?? "").Trim();
        if (SeriYili.Ayir(s) is not { } ayir) return null;

        // Branches are checked in list order and e-Fatura before e-Arşiv; the first match wins, so
        // a template shared by two entries resolves to the earlier one.
        foreach (var sube in Subeler)
        {
            // Templates are resolved with the series' own year, so the same template matches any
            // year.
            if (Eslesir(sube.EFaturaSablon, s, ayir.Yil)) return (sube, true);
            if (Eslesir(sube.EArsivSablon, s, ayir.Yil)) return (sube, false);
        }
        return null;
    }

    /// <summary>Belge turu ve yil icin dogru seri (yoksa null).</summary>
    public string? BeklenenSeri(int sube, bool eFatura, int yil)
    {
        // An unknown branch or a blank template for the chosen type yields null.
        var sablon = Subeler.FirstOrDefault(x => x.Sube == sube) is { } s
            ? (eFatura ? s.EFaturaSablon : s.EArsivSablon) : null;
        return string.IsNullOrWhiteSpace(sablon) ? null : SeriYili.Coz(sablon.Trim(), yil);
    }

    /// <summary>
    /// Unknown branch numbers still get a label, "Şube N".
    /// </summary>
    public string SubeAdi(int sube) =>
        Subeler.FirstOrDefault(x => x.Sube == sube)?.Etiket ?? $"Şube {sube}";

    /// <summary>
    /// Comparison ignores case, so "tek26" matches the template resolved for that year.
    /// </summary>
    private static bool Eslesir(string? sablon, string seri, int yil) =>
        !string.IsNullOrWhiteSpace(sablon) && string.Equals(SeriYili.Coz(sablon.Trim(), yil), seri, StringComparison.OrdinalIgnoreCase);

    public static readonly FaturaSubeSeriEslemesi Yok = new([]);

    /// <summary>Tekno firmasinin uc subesinin serileri.</summary>
    public static readonly FaturaSubeSeriEslemesi Tekno = new([
        new FaturaSubeSerisi(0, "ANA MERKEZ", "TEK{YY}", "TKN{YY}"),
        new FaturaSubeSerisi(1, "SEVKİYAT", "TNH{YY}", "TMH{YY}"),
        new FaturaSubeSerisi(2, "DİREKSEVK", "TEA{YY}", "TKA{YY}"),
    ]);
}
