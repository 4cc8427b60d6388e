/*
 * Carries a VAT-discount failure reason mapped to an HTTP status: 404, 400, otherwise 409.
 */
namespace IsYeriApi.Common;

public sealed class KdvIndirimiException : Exception
{
    public KdvIndirimiException(KdvIndirimiNeden neden, string mesaj) : base(mesaj)
    {
        Neden = neden;
    }

    public KdvIndirimiNeden Neden { get; }

    public int HttpKodu => Neden switch
    {
        KdvIndirimiNeden.Bulunamadi => 404,
        KdvIndirimiNeden.GecersizIstek => 400,
        _ => 409,
    };
}
