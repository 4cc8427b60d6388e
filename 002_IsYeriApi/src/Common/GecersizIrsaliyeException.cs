namespace IsYeriApi.Common;

/// <summary>
/// İrsaliye ya da fiyatlama isteği geçersiz; mesaj kullanıcıya olduğu gibi gösterilir (400).
/// </summary>
public class GecersizIrsaliyeException : Exception
{
    public GecersizIrsaliyeException(string mesaj) : base(mesaj)
    {
    }
}
