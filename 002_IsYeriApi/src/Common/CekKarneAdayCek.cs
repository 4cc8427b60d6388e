/*
 * Immutable positional record of ten fields, compared by value; only Vade is declared nullable.
 */
using System;

namespace IsYeriApi.Common;

public sealed record CekKarneAdayCek(
    string Guid,
    int Tip,
    int Sonpoz,
    string No,
    string Borclu,
    string Banka1,
    string BanIsmi,
    decimal Tutar,
    DateTime? Vade,
    string NeredeUnvan
);
