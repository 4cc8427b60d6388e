/*
 * Builds the user-facing messages for an app/role mismatch. App names come from MarkaOptions, and
 * each method falls back to its own fixed name when a name is unset.
 */
using IsYeriApi.Application.Options;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Uygulama uyumsuzluğunda kullanıcıya gösterilen metinler. Uygulama adları
/// <see cref="MarkaOptions"/>'tan gelir; tanımlı değilse varsayılan adlar kullanılır.
/// </summary>
public static class UygulamaUyumsuzMetinleri
{
    public static string MusteriPortalDisinda(MarkaOptions marka)
    {
        var portal = Ad(marka.PortalUygulamaAdi) ?? "müşteri";
        return "Bu uygulama satış personeline özeldir. Müşteri hesabıyla giriş yapılamaz — " +
               $"lütfen {portal} uygulamasını kullanın.";
    }

    public static string PersonelPortalda(MarkaOptions marka)
    {
        // The portal fallback here differs from the one in MusteriPortalDisinda because the name
        // starts the sentence.
        var portal = Ad(marka.PortalUygulamaAdi) ?? "Müşteri uygulaması";
        var satis = Ad(marka.SatisUygulamaAdi) ?? "Fensatro Saha";
        return $"{portal} müşterilere özeldir. Personel hesabıyla giriş yapılamaz — " +
               $"lütfen {satis} uygulamasını kullanın.";
    }

    /// <summary>
    /// Null, empty or whitespace-only names become null so the ?? fallback applies; otherwise the
    /// name is trimmed, e.g. "  Portal " becomes "Portal".
    /// </summary>
    private static string? Ad(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
