/*
 * Immutable list result holding EBelgeSatirDto rows, which default to an empty array, plus a date
 * range and a SinirAsildi flag.
 */
using System;
using System.Collections.Generic;

namespace IsYeriApi.Contracts.Fatura;

public sealed record EBelgeListeDto
{
    public IReadOnlyList<EBelgeSatirDto> Belgeler { get; init; } = Array.Empty<EBelgeSatirDto>();
    public DateTime Baslangic { get; init; }
    public DateTime Bitis { get; init; }
    public bool SinirAsildi { get; init; }
}
