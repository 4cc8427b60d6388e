/*
 * Exception for a refused non-3D payment request, carrying a rejection code alongside the message
 * text.
 */
namespace IsYeriApi.Application.Interfaces;

/// <summary>Non-3D ödeme isteği reddedildiğinde fırlatılır.</summary>
public sealed class Non3dRedException : Exception
{
    public string Kod { get; }
    public Non3dRedException(string kod, string mesaj) : base(mesaj) => Kod = kod;
}
