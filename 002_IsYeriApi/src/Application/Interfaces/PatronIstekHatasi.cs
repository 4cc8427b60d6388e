/*
 * Exception that carries only a message, with no code or inner exception attached.
 */
using IsYeriApi.Common;

namespace IsYeriApi.Application.Interfaces;

/// <summary>QNB Patron istemci hatası.</summary>
public sealed class PatronIstekHatasi : Exception
{
    public PatronIstekHatasi(string mesaj) : base(mesaj) { }
}
