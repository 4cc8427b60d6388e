namespace IsYeriApi.Application.Services;

/// <summary>
/// Kullanıcı yönetimi (yönetici paneli) iş kuralı ihlalleri.
/// Endpoint katmanı <see cref="Kod"/> değerini <c>MakbuzYaziciHatasi</c>'ndan
/// beri kullanılan dar-statü kalıbıyla HTTP statüsüne çevirir.
/// </summary>
public sealed class KullaniciYonetimiHatasi : Exception
{
    /// <summary>
    /// Kod carries the machine-readable rule name the endpoint maps to a status; mesaj stays the
    /// human text.
    /// </summary>
    public KullaniciYonetimiHatasi(string kod, string mesaj) : base(mesaj)
    {
        Kod = kod;
    }

    /// <summary>
    /// lastAdminGuard | selfSilinemez | superAdminRequired | saltOnceDemo |
    /// saltOnceGecersiz | sonSaltDemo
    /// </summary>
    public string Kod { get; }
}
