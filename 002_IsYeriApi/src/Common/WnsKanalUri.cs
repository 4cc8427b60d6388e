namespace IsYeriApi.Common;

/// <summary>
/// Web-push aboneliğinin uç noktasının WNS kanalı (notify.windows.com) olup olmadığının kapısı.
/// </summary>
public static class WnsKanalUri
{
    private const string KokAlanAdi = "notify.windows.com";

    public static bool Gecerli(string hedef) => Coz(hedef) is not null;

    /// <summary>
    /// Doğrulanmış uç noktanın Uri'si ya da null — <see cref="Gecerli"/> ile aynı sınamayı yapar.
    /// <para>Yalnız https şeması kabul edilir, kullanıcı bilgisi taşıyan adresler reddedilir;
    /// ana makine kanonlanmış <c>IdnHost</c> üzerinden kök alan adıyla ya da onun bir alt
    /// alanıyla karşılaştırılır.</para>
    /// </summary>
    public static Uri? Coz(string hedef)
    {
        if (string.IsNullOrWhiteSpace(hedef)) return null;
        if (!Uri.TryCreate(hedef.Trim(), UriKind.Absolute, out var uri)) return null;

        // Plain http is rejected even when the host matches.
        if (uri.Scheme != Uri.UriSchemeHttps) return null;
        if (!string.IsNullOrEmpty(uri.UserInfo)) return null;

        // IdnHost gives the punycode form, so look-alike Unicode hosts do not compare equal to the
        // root domain.
        var host = uri.IdnHost;
        // The leading dot stops hosts such as evilnotify.windows.com from passing the suffix test;
        // any subdomain depth is accepted.
        if (!host.Equals(KokAlanAdi, StringComparison.OrdinalIgnoreCase)
            && !host.EndsWith("." + KokAlanAdi, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return uri;
    }
}
