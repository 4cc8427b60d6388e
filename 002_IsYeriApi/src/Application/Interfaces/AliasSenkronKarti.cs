namespace IsYeriApi.Application.Interfaces;

using IsYeriApi.Common;

/// <summary>
/// e-Fatura mükellefiyeti kayıtlarının, alias sorgusu gerekmeden karar verilmesi için gerekli özet alanları.
///
/// Saf alan taşıyıcı (record) — tipine özel `Alias`/`Bayrak` çıkarımı burada.
/// </summary>
public sealed record AliasSenkronKarti
{
    public required string CariKod { get; init; }
    public required Guid CariGuid { get; init; }
    public required string VknTckn { get; init; }
    public Guid? AdresGuid { get; init; }
    /// <summary>
    /// Set when AdresGuid came from a fallback address choice rather than the primary one;
    /// AdresGuid may still be null.
    /// </summary>
    public bool AdresYedekSecildi { get; init; }

    public required bool EFaturaFl { get; init; }
    public required bool EIrsaliyeFl { get; init; }
    /// <summary>
    /// Required but may be empty; Alias(tip) returns it unchanged.
    /// </summary>
    public required string EFaturaAlias { get; init; }
    public required string EIrsaliyeAlias { get; init; }
    public required bool EFaturaBaslangicVar { get; init; }
    public required bool EIrsaliyeBaslangicVar { get; init; }

    /// <summary>
    /// Any value other than AliasTipi.EFatura selects the e-dispatch (irsaliye) field, so a new
    /// AliasTipi member would silently read e-dispatch data here and in Bayrak and BaslangicVar.
    /// </summary>
    public string Alias(AliasTipi tip) => tip == AliasTipi.EFatura
        ? EFaturaAlias
        : EIrsaliyeAlias;

    public bool Bayrak(AliasTipi tip) => tip == AliasTipi.EFatura
        ? EFaturaFl
        : EIrsaliyeFl;

    public bool BaslangicVar(AliasTipi tip) => tip == AliasTipi.EFatura
        ? EFaturaBaslangicVar
        : EIrsaliyeBaslangicVar;
}
