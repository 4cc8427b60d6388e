/*
 * Immutable record of BIN lookup fields; only AcquirerAktif cannot be null.
 */
namespace IsYeriApi.Infrastructure.Repositories;

public sealed record BinKaydiRow(
    string? BankaAd,
    string? BankaKod,
    string? KartTipi,
    string? KartKategori,
    string? LogoDosya,
    bool AcquirerAktif);
