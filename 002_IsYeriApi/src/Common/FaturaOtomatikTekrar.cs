namespace IsYeriApi.Common;

/// <summary>
/// HATA durumundaki bir kuyruk satırının otomatik olarak bir kez
/// yeniden denenme zamanının gelip gelmediği.
/// </summary>
public static class FaturaOtomatikTekrar
{
    /// <summary>Varsayılan bekleme süresi.</summary>
    public static readonly TimeSpan Gecikme = TimeSpan.FromMinutes(5);

    public static bool ZamaniGeldi(FaturaKuyrukSatiri? s, DateTime simdiUtc, TimeSpan? gecikme = null)
    {
        // Only rows in the HATA state qualify; a null row is never retried.
        if (s is null || s.Durum != "HATA")
            return false;

        // A row that already has a GİB number is not sent again.
        if (!string.IsNullOrWhiteSpace(s.GibNo))
            return false;

        // Only the first failure gets the single automatic retry; after that a person must act.
        if (s.DenemeSayisi != 1)
            return false;

        if (s.SonDenemeT is not { } sonDeneme)
            return false;

        // With the default delay, a failure at 10:00 UTC becomes due at 10:05 UTC.
        return simdiUtc - sonDeneme >= (gecikme ?? Gecikme);
    }
}
