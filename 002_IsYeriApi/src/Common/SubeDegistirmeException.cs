namespace IsYeriApi.Common;

/// <summary>Faturanın şubesi değiştirilemedi; <see cref="Neden"/> uç noktada HTTP koduna çevrilir.</summary>
public sealed class SubeDegistirmeException : Exception
{
    public SubeDegistirmeException(SubeDegistirmeNeden neden, string mesaj) : base(mesaj)
    {
        Neden = neden;
    }

    public SubeDegistirmeNeden Neden { get; }
}

public enum SubeDegistirmeNeden
{
    Bulunamadi,
    Kilitli,
    Resmilesti,
    GecersizSube,
    AyniSube,
    DetayUygulanamadi,
    IrsaliyeIliskisi
}
