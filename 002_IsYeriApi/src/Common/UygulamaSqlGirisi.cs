using Microsoft.Data.SqlClient;

namespace IsYeriApi.Common;

/// <summary>
/// Uygulamanın bağlantı dizesindeki SQL girişini okur ve GRANT komutları için tırnaklanmış adını verir.
/// </summary>
public static class UygulamaSqlGirisi
{
    /// <summary>Uygulamanın SQL girişi için genel ad.</summary>
    public const string Notr = "uygulama SQL girişi";

    /// <summary>
    /// Bağlantı dizesindeki SQL girişi adı; Windows kimlik doğrulaması kullanılıyorsa, kullanıcı adı yoksa
    /// ya da dize çözülemezse <see langword="null"/>.
    /// </summary>
    public static string? Ad(string? baglantiDizesi)
    {
        if (string.IsNullOrWhiteSpace(baglantiDizesi)) return null;
        try
        {
            var b = new SqlConnectionStringBuilder(baglantiDizesi);
            // Windows authentication or an empty user ID means there is no SQL login name to
            // report.
            return b.IntegratedSecurity || string.IsNullOrWhiteSpace(b.UserID) ? null : b.UserID.Trim();
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or KeyNotFoundException)
        {
            // Çözülemeyen bağlantı dizesinde giriş adı bilinmez.
            return null;
        }
    }

    /// <summary>
    /// GRANT komutunda kullanılacak, köşeli parantezle tırnaklanmış giriş adı; ad bilinmiyorsa yer tutucu metin.
    /// </summary>
    public static string GrantHedefi(string? baglantiDizesi)
    {
        var ad = Ad(baglantiDizesi);
        // Doubling ']' keeps a name containing brackets inside one bracketed identifier. For
        // example, a]b becomes [a]]b].
        return ad is null ? "<uygulama SQL girişi>" : $"[{ad.Replace("]", "]]")}]";
    }
}
