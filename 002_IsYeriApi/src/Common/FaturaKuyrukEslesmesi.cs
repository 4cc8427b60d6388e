namespace IsYeriApi.Common;

/// <summary>
/// e-Fatura kuyruk girisinin belgenin GIB UUID'siyle eslesmesi.
///
/// Kuyruk girisinde uuid yoksa (eski veri) eslesme var sayilir.
/// </summary>
public static class FaturaKuyrukEslesmesi
{
    public static bool BelgeninMi(Guid? kuyrukUuid, string belgeUuid)
    {
        // A null or empty queue uuid matches any document; otherwise an unparsable document uuid
        // never matches.
        if (kuyrukUuid is not { } k || k == Guid.Empty) return true;
        return Guid.TryParse(belgeUuid, out var b) && b == k;
    }
}
