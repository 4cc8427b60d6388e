namespace IsYeriApi.Application.Interfaces;

public enum KullaniciSilmeDurumu
{
    Silindi,
    /// <summary>İşlem geçmişi silmeye engel.</summary>
    Engelli,
    /// <summary>Veritabanı kullanıcısının silme yetkisi yok.</summary>
    YetkiYok,
    /// <summary>Hesap açık ya da geliştirici.</summary>
    Uygunsuz,
    Bulunamadi,
}
