namespace IsYeriApi.Contracts.Auth;

public enum LoginDurumu
{
    Basarili,
    KimlikGecersiz,
    /// <summary>Rol ile uygulama uyuşmuyor (müşteri portal dışında, personel portalda).</summary>
    UygulamaUyumsuz,
}
