/*
 * Decides whether an endpoint's module label is allowed under the license, and finds the first
 * label across several that is blocked.
 */
namespace IsYeriApi.Common;

public sealed record ModulEtiketi(string Ad);

public static class ModulKapisi
{
    /// <summary>
    /// Passes when no license is configured, enforcement is off, the endpoint has no label, or the
    /// licensed list is empty. Otherwise the label must match a licensed module, ignoring case.
    /// </summary>
    public static bool Gecsin(
        bool lisansYapilandirilmis,
        bool uygula,
        IReadOnlyList<string> lisansModulleri,
        string? ucunEtiketi)
    {
        if (!lisansYapilandirilmis || !uygula || ucunEtiketi is null)
            return true;

        if (lisansModulleri.Count == 0)
            return true;

        for (int i = 0; i < lisansModulleri.Count; i++)
            if (string.Equals(lisansModulleri[i], ucunEtiketi, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Returns null when every label passes.
    /// </summary>
    public static string? IlkKapanan(
        bool lisansYapilandirilmis,
        bool uygula,
        IReadOnlyList<string> lisansModulleri,
        IEnumerable<string> ucunEtiketleri)
    {
        foreach (var etiket in ucunEtiketleri)
            if (!Gecsin(lisansYapilandirilmis, uygula, lisansModulleri, etiket))
                return etiket;
        return null;
    }
}
