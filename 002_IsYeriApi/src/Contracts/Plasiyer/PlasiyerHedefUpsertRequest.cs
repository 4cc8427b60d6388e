using System.Collections.Generic;

namespace IsYeriApi.Contracts.Plasiyer;

/// <summary>Bir dönem (yıl+ay) için plasiyer hedeflerini topluca kaydetme isteği.</summary>
public record PlasiyerHedefUpsertRequest
{
    public int Ay { get; init; }
    public int Yil { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a request body that omits it still binds and an empty batch
    /// saves nothing.
    /// </summary>
    public List<PlasiyerHedefKalemi> Hedefler { get; init; } = new();
}

/// <summary>Tek bir plasiyerin hedef tutarları.</summary>
public record PlasiyerHedefKalemi
{
    /// <summary>
    /// Empty by default rather than null; nothing here requires a non-blank code.
    /// </summary>
    public string PlasiyerKodu { get; init; } = "";
    public decimal NakitKkHedef { get; init; }
    public decimal CekHedef { get; init; }
    public decimal SenetHedef { get; init; }
}
