/*
 * Builds three case-insensitive sets of project group codes from a config map of role key to
 * codes, for PatronProjeRolu.Coz to check in cost, finance, then sales order. Keys it cannot match
 * are skipped, with a warning when a list is passed.
 */
namespace IsYeriApi.Common;

/// <summary>
/// appsettings <c>Patron:Proje:GrupSiniflari</c>'nin çözümü: Logo proje grubu kodu → rol kovası.
/// </summary>
public sealed record PatronProjeSiniflari(
    IReadOnlySet<string> Maliyet,
    IReadOnlySet<string> Finans,
    IReadOnlySet<string> Satis)
{
    public static PatronProjeSiniflari Bos { get; } = new(
        new HashSet<string>(StringComparer.OrdinalIgnoreCase),
        new HashSet<string>(StringComparer.OrdinalIgnoreCase),
        new HashSet<string>(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// True only when all three sets are empty.
    /// </summary>
    public bool Bosmu => Maliyet.Count == 0 && Finans.Count == 0 && Satis.Count == 0;

    /// <summary>
    /// Rol anahtarı maliyet|finans|satis'a bağlanamazsa grup atlanır (ve izlenir). Boş grup
    /// listeleri geçerlidir. Aynı kodun birden çok kovada görünmesi yapılandırma hatasıdır;
    /// maliyet önce bakılır.
    /// </summary>
    public static PatronProjeSiniflari Coz(
        IReadOnlyDictionary<string, string[]>? ayar,
        List<string>? uyarilar = null)
    {
        if (ayar is null || ayar.Count == 0) return Bos;

        var maliyet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var finans = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var satis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (rol, kodlar) in ayar)
        {
            // The key is folded first, so "Maliyet", "MALİYET" and "satış" reach the maliyet and
            // satis sets.
            var kova = PatronProjeRolu.Fold(rol) switch
            {
                "MALIYET" => maliyet,
                "FINANS" => finans,
                "SATIS" => satis,
                _ => null,
            };
            if (kova is null)
            {
                uyarilar?.Add($"Patron:Proje:GrupSiniflari: '{rol}' tanınmıyor (maliyet | finans | satis); atlandı.");
                continue;
            }
            // A null code array counts as empty. Blank codes are dropped and others trimmed, so "
            // 100 " is stored as "100". Duplicates collapse in the set.
            foreach (var kod in kodlar ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(kod)) kova.Add(kod.Trim());
            }
        }
        return new PatronProjeSiniflari(maliyet, finans, satis);
    }
}
