/*
 * Immutable positional record describing one card; SonHareketTarihi may be omitted and then
 * defaults to null.
 */
namespace IsYeriApi.Common;

public sealed record PatronPanelKarti(
    int Cins,
    string? Kod,
    string? Ad,
    string? KartTuru,
    bool GrupSuzgecli,
    string? MuhKod,
    int? TanimDovizi,
    DateTime? SonHareketTarihi = null);
