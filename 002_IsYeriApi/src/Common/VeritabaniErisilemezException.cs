namespace IsYeriApi.Common;

/// <summary>
/// Veritabanı sunucusuna ulaşılamıyor. Ayrı bir tür olarak tutulur; böylece bu hata zincirde
/// aranıp kullanıcıya geçici bir durum olarak bildirilebilir.
/// </summary>
public sealed class VeritabaniErisilemezException : Exception
{
    /// <summary>Kullanıcıya gösterilecek tek metin.</summary>
    public const string KullaniciMesaji =
        "Sunucu şu anda kapalı. Lütfen birazdan tekrar deneyin.";

    /// <summary>
    /// The message is fixed. The cause is only kept as the inner exception, and users are shown
    /// KullaniciMesaji.
    /// </summary>
    public VeritabaniErisilemezException(Exception? inner = null)
        : base("Veritabanı sunucusuna ulaşılamıyor.", inner) { }

    /// <summary>Hata zincirinin herhangi bir düzeyinde bu tür var mı.</summary>
    public static bool ZincirdeVarMi(Exception? ex)
    {
        // Only the InnerException chain is followed. Exceptions inside an AggregateException's
        // InnerExceptions are not searched, and a null input returns false.
        for (var e = ex; e != null; e = e.InnerException)
            if (e is VeritabaniErisilemezException) return true;
        return false;
    }

    /// <summary>Hata zincirinde <see cref="KurulumTamamlanmamisException"/> var mı.</summary>
    public static bool KurulumBekliyorMu(Exception? ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
            if (e is KurulumTamamlanmamisException) return true;
        return false;
    }
}

/// <summary>
/// ConnectionStrings:DefaultConnection boş — kurulum tamamlanmamış.
/// </summary>
public sealed class KurulumTamamlanmamisException : InvalidOperationException
{
    /// <summary>
    /// The message is fixed and has no inner cause. KurulumBekliyorMu finds it anywhere in an
    /// InnerException chain.
    /// </summary>
    public KurulumTamamlanmamisException()
        : base("ConnectionStrings:DefaultConnection boş — kurulum tamamlanmamış.") { }
}
