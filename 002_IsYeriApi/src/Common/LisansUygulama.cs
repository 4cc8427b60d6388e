namespace IsYeriApi.Common;

/// <summary>
/// Yerel <c>Lisans:Uygula</c> anahtarı ile sunucu politikasının birleşimi:
/// ikisinden biri açıksa lisans uygulanır.
/// </summary>
public static class LisansUygulama
{
    /// <summary>
    /// The two switches only widen enforcement. Neither side can turn licensing off if the other
    /// one requires it.
    /// </summary>
    public static bool Etkin(bool yerelUygula, bool sunucuUygula)
        => yerelUygula || sunucuUygula;
}
