using IsYeriApi.Application.Interfaces;
using IsYeriApi.Common;
using IsYeriApi.Security;
using Microsoft.Data.SqlClient;

namespace IsYeriApi.Application.Services;

/// <summary>
/// Yetki onarımından önceki yetkili girişi: verilen oturum token'ı dbo.APP_TOKENS'ta geçerli olmalı,
/// geliştirici kapsamı taşımalı ve sahibi aktif olmalı. Geçmezse <see cref="YetkiliGirisReddedildiException"/>.
/// </summary>
public sealed class TokenValidationService(string baglantiDizesi)
{
    /// <summary>Token var ama süresi dolmuş: kullanıcı yeniden girişe çağrılır.</summary>
    public const string SuresiDolduKodu = "suresi_doldu";
    public const string GecersizKodu = "gecersiz";
    public const string YetkisizKodu = "yetkisiz";

    public TokenValidationResult Validate(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            throw new YetkiliGirisReddedildiException("Yetkili girişi için oturum token'ı yok.", true) { Kod = GecersizKodu };

        using var conn = new SqlConnection(baglantiDizesi);
        conn.Open();
        using var cmd = new SqlCommand(
            "SELECT t.kullanici_id, t.app_id, t.scope, t.son_kullanma, k.kullanici_adi, k.mikro_kullanici_no\n" +
            "FROM dbo.APP_TOKENS t JOIN dbo.APP_KULLANICILAR k ON k.id = t.kullanici_id\n" +
            "WHERE t.token = @token AND ISNULL(k.aktif, 1) = 1", conn) { CommandTimeout = 10 };
        cmd.Parameters.AddWithValue("@token", token);
        using var r = cmd.ExecuteReader();
        if (!r.Read())
            throw new YetkiliGirisReddedildiException("Yetkili girişi reddedildi: oturum bulunamadı.", true) { Kod = GecersizKodu };

        var sonKullanma = r.GetDateTime(3);
        if (sonKullanma <= DateTime.UtcNow)
            throw new YetkiliGirisReddedildiException("Yetkili girişinin süresi dolmuş.", true) { Kod = SuresiDolduKodu };
        var scope = r.GetString(2);
        if (!string.Equals(scope, AuthScope.SalesGelistirici, StringComparison.Ordinal))
            throw new YetkiliGirisReddedildiException("Bu oturum geliştirici yetkisi taşımıyor.", false) { Kod = YetkisizKodu };

        return new TokenValidationResult(r.GetInt32(0), r.GetString(1), scope, sonKullanma,
            r.IsDBNull(4) ? null : r.GetString(4), r.IsDBNull(5) ? null : r.GetInt16(5));
    }

    /// <summary>Ret kullanıcıyı yeniden girişe mi çağırıyor (süresi dolmuş oturum).</summary>
    public static bool DavetVerildiMi(string? kod, string mesaj) => kod == SuresiDolduKodu;
}

/// <summary>
/// Yanlış denemeleri sayılan (cezalı) yetkili girişinin token'ını istekten okur:
/// <c>Authorization: Bearer</c> başlığı.
/// </summary>
public static class CezaliTokenDogrulayici
{
    public static string? AccessTokenOku(HttpContext ctx)
    {
        var ham = ctx.Request.Headers.Authorization.ToString();
        if (!ham.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return null;
        var token = ham["Bearer ".Length..].Trim();
        return token.Length > 0 ? token : null;
    }
}
