namespace IsYeriApi.Common;

/// <summary>
/// Fatura kuyruğunun panel durumu.
/// </summary>
public sealed record FaturaKuyrukDurgunlugu(
    bool AyarVar,
    bool Aktif,
    bool Duraklatildi,
    int Bekleyen,
    DateTime? SonKosuUtc,
    string? Belge = null,
    string? BeklemeNedeni = null,
    string? DuraklatmaNedeni = null,
    bool KullaniciBekliyor = false,
    FaturaKuyrukEngeli? Engel = null)
{
    /// <summary>Ayar var, kuyruk aktif ve bekleyen satır var; kuyruk
    /// duraklatılmışsa ya da kullanıcı beklenmiyorsa.</summary>
    public bool Var => AyarVar && Aktif && Bekleyen > 0
        && (Duraklatildi || !KullaniciBekliyor);

    /// <summary>
    /// Kuyruk aktif, duraklatılmamış, bekleyen satır var ve engelin
    /// bir belgesi var.
    /// </summary>
    public bool EngelVar => AyarVar && Aktif && !Duraklatildi && Bekleyen > 0
                            && Engel is not null && !string.IsNullOrWhiteSpace(Engel.Belge);

    /// <summary>Ayarı olmayan, boş kuyruk durumu.</summary>
    public static FaturaKuyrukDurgunlugu Yok { get; } =
        new(false, false, false, 0, null);
}
