/*
 * An exception with a fixed message that reports the payment plan table as missing or
 * inaccessible.
 */
namespace IsYeriApi.Application.Interfaces;

public sealed class OdemeTablosuYokException : Exception
{
    /// <summary>
    /// The optional argument becomes the inner exception, preserving the original failure.
    /// </summary>
    public OdemeTablosuYokException(Exception? ic = null)
        : base("APP_ODEME_PLANI kurulmamış ya da uygulamanın SQL kullanıcısının yetkisi eksik (sql/odeme_plani.sql koşmamış).", ic) { }
}
