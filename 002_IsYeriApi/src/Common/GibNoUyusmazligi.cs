/*
 * Holds the SeriFarkli and SiraFarkli counts, optional last-record strings and a PencereSaat
 * defaulting to 24.
 */
namespace IsYeriApi.Common;

public sealed record GibNoUyusmazligi(
    int SeriFarkli,
    int SiraFarkli,
    string SonBelge = null,
    string SonGibNo = null,
    string SonBeklenen = null,
    int PencereSaat = 24)
{
    /// <summary>
    /// Shared instance with both counts zero, so Var is false.
    /// </summary>
    public static GibNoUyusmazligi Yok { get; } = new(0, 0);

    public int Toplam => SeriFarkli + SiraFarkli;

    /// <summary>
    /// SeriFarkli 1 and SiraFarkli 0 give Toplam 1, so Var is true.
    /// </summary>
    public bool Var => Toplam > 0;
}
