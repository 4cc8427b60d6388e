/*
 * Immutable record compared by value; only Banka and BelgeNo accept null.
 */
using System;

namespace IsYeriApi.Common;

public sealed record OdemePlaniMikroKalemi(
    string Anahtar,
    string Kaynak,
    DateTime Vade,
    string Alacakli,
    string EvrakTuru,
    decimal Tutar,
    string DovizKodu,
    string? Banka,
    string? BelgeNo);
