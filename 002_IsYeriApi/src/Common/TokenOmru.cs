using System;
using Microsoft.Extensions.Configuration;

namespace IsYeriApi.Common;

/// <summary>
/// JWT "kayan oturum": kalan ömrü <see cref="UzatmaEsigi"/>'nden az olan token, o andan itibaren
/// <see cref="Omur"/> kadar uzatılır.
/// </summary>
public static class TokenOmru
{
    public const string KayanOturumAnahtari = "Auth:KayanOturum";
    public static readonly TimeSpan Omur = TimeSpan.FromDays(30);
    /// <summary>
    /// The threshold is 29 days, so a token is renewed once at least a day of its 30 days has
    /// passed. For example, with 28 days left it is reset to now plus 30 days.
    /// </summary>
    public static readonly TimeSpan UzatmaEsigi = Omur - TimeSpan.FromDays(1);

    /// <summary>Kalan ömür eşiğin altındaysa yeni son kullanma zamanı, değilse null.</summary>
    public static DateTime? YeniSonKullanma(DateTime sonKullanmaUtc, DateTime simdiUtc)
        => sonKullanmaUtc - simdiUtc < UzatmaEsigi ? simdiUtc + Omur : null;

    /// <summary>Kayan oturum ayarı; varsayılan açık.</summary>
    public static bool KayanOturumAcik(IConfiguration yapilandirma)
        => AyarOkuma.Bayrak(yapilandirma, KayanOturumAnahtari, true, false);
}
