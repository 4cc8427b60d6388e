/*
 * Exception for a rejected login that carries its message, a KimlikHatasi flag fixed at
 * construction, and an optional Kod settable only through an object initializer.
 */
namespace IsYeriApi.Application.Services
{
    public sealed class YetkiliGirisReddedildiException : Exception
    {
        public YetkiliGirisReddedildiException(string ileti, bool kimlikHatasi) : base(ileti)
        {
            KimlikHatasi = kimlikHatasi;
        }
        public bool KimlikHatasi { get; }
        public string? Kod { get; init; }
    }
}
