using IsYeriApi.Application.Interfaces;

namespace IsYeriApi.Common;

/// <summary>
/// Ödeme planı erişim kararı: geliştirici scope'u her zaman erişir, personel
/// scope'u yalnız kullanıcı adı verilen listede bulunursa erişir.
/// </summary>
public static class OdemePlaniErisimi
{
    private const string PersonelScopeOneki = "sales:";

    /// <param name="kullanicilar">Erişimi olan kullanıcı adları; boş olanlar
    /// sayılmaz, karşılaştırma veritabanı sıralama kuralıyla yapılır.</param>
    public static bool Var(TokenValidationResult? kimlik, IEnumerable<string?>? kullanicilar)
    {
        if (kimlik == null)
            return false;
        // The developer scope is compared exactly, and the user list is not checked for it.
        if (kimlik.Scope == "sales:gelistirici")
            return true;
        if (!kimlik.Scope.StartsWith(PersonelScopeOneki, StringComparison.Ordinal))
            return false;
        string? ad = kimlik.KullaniciAdi?.Trim();
        // A blank user name never gets access, and a null list gives no access either.
        return !string.IsNullOrEmpty(ad)
            && kullanicilar != null
            && kullanicilar.Where(k => !string.IsNullOrWhiteSpace(k))
                .Any(k => DbCollation.Comparer.Equals(k!.Trim(), ad));
    }
}
