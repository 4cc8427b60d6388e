/*
 * Positional record with four required fields and six optional ones that default to null or false.
 */
namespace IsYeriApi.Common;

public sealed record EIrsaliyeAday(
    int Sira,
    DateTime KesimYerel,
    string Uuid,
    string CariKod,
    DateTime? IrsaliyeTarihi = null,
    DateTime? SevkTarihi = null,
    string? AliciUnvan2 = null,
    bool IadeMi = false,
    bool MatbuMu = false,
    bool TasimaBilgisiYok = false);
