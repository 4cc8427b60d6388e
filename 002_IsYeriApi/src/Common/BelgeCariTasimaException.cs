/*
 * Carries a BelgeCariTasimaNeden; HttpKodu turns Bulunamadi into 404, GecersizIstek into 400 and
 * any other reason into 409.
 */
namespace IsYeriApi.Common;

public sealed class BelgeCariTasimaException : Exception
{
    public BelgeCariTasimaException(BelgeCariTasimaNeden neden, string mesaj)
        : base(mesaj) => Neden = neden;

    public BelgeCariTasimaNeden Neden { get; }

    public int HttpKodu => Neden switch
    {
        BelgeCariTasimaNeden.Bulunamadi => StatusCodes.Status404NotFound,
        BelgeCariTasimaNeden.GecersizIstek => StatusCodes.Status400BadRequest,
        _ => StatusCodes.Status409Conflict,
    };
}
