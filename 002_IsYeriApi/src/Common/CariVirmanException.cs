namespace IsYeriApi.Common;

/// <summary>
/// Cari virman iş akışındaki hatalar için özel istisna; nedeni bir HTTP durum koduna karşılık gelir.
/// </summary>
public sealed class CariVirmanException : Exception
{
    public CariVirmanException(CariVirmanNeden neden, string mesaj) : base(mesaj)
    {
        Neden = neden;
    }

    public CariVirmanNeden Neden { get; }

    /// <summary>Nedenin HTTP karşılığı.</summary>
    public int HttpKodu => Neden switch
    {
        CariVirmanNeden.Bulunamadi => 404,
        CariVirmanNeden.GecersizIstek => 400,
        _ => 409,
    };
}
