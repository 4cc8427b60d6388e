namespace IsYeriApi.Common;

/// <summary>
/// Teklif ya da sipariş isteği geçersiz; mesaj kullanıcıya olduğu gibi gösterilir (400).
/// </summary>
public class GecersizTeklifException : Exception
{
    public GecersizTeklifException(string mesaj) : base(mesaj)
    {
    }
}
