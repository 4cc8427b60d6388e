using IsYeriApi.Application.Options;
using IsYeriApi.Contracts.Cari;
using Microsoft.AspNetCore.Http;

namespace IsYeriApi.Common;

/// <summary>
/// Müşteri portalının makbuz PDF kuralları: portal yalnız tahsilat makbuzunu (evrak tipi 1) verir;
/// gizli serideki makbuz yokmuş gibi yanıtlanır, böylece varlığı sızmaz.
/// </summary>
public static class PortalMakbuzKurallari
{
    private const int TahsilatEvrakTipi = 1;

    /// <summary>İstek reddedilecekse yanıtı, değilse null döner.</summary>
    public static IResult? Reddedilsin(int evrakTip, string? seri, int sira, TahsilatMakbuzOptions ayar)
    {
        if (evrakTip != TahsilatEvrakTipi || sira <= 0)
            return Results.BadRequest(ErrorResponse.Of("Geçersiz makbuz: yalnız tahsilat makbuzu ve pozitif sıra numarası."));
        return GizliSeriMi(seri, ayar) ? Bulunamadi() : null;
    }

    public static bool SatirlardaGizliSeriVar(IReadOnlyList<CariHareketKalemDto> satirlar, TahsilatMakbuzOptions ayar) =>
        satirlar.Any(s => GizliSeriMi(s.Seri, ayar));

    public static IResult Bulunamadi() => Results.NotFound(ErrorResponse.Of("Makbuz bulunamadı."));

    // Gizli seri tanımlı değilse hiçbir seri gizli sayılmaz.
    private static bool GizliSeriMi(string? seri, TahsilatMakbuzOptions ayar) =>
        !string.IsNullOrWhiteSpace(ayar.GizliSeri)
        && string.Equals(seri?.Trim(), ayar.GizliSeri.Trim(), StringComparison.OrdinalIgnoreCase);
}
