namespace IsYeriApi.Common;

/// <summary>
/// Portal makbuz listesinin tür süzgeci → Mikro cha_cinsi. Tür verilmezse kart (19).
/// </summary>
public static class PortalMakbuzTuru
{
    private static readonly (string Ad, int Cinsi)[] Turler =
        [("kart", 19), ("nakit", 0), ("cek", 1), ("senet", 2)];

    /// <summary>
    /// This is the list of accepted names in table order, for error messages.
    /// </summary>
    public static string GecerliDegerler => string.Join(", ", Turler.Select(t => t.Ad));

    public static bool Coz(string? tip, out int cinsi)
    {
        // The default is set first, so cinsi is 19 even when false is returned. Callers must check
        // the result.
        cinsi = 19;
        if (string.IsNullOrWhiteSpace(tip)) return true;
        // The input is trimmed and lowered, so " Nakit " matches "nakit".
        var ad = tip.Trim().ToLowerInvariant();
        foreach (var t in Turler)
        {
            if (t.Ad != ad) continue;
            cinsi = t.Cinsi;
            return true;
        }
        return false;
    }
}
