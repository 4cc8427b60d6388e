namespace IsYeriApi.Application.Interfaces;

/// <summary>
/// Summary row per bank and brand for web clients; KartSemasi and LogoDosya may be null, and counts
/// are carried as given.
/// </summary>
public sealed record BinAralikSonucRow(
    string BankaAd,
    string BankaKod,
    string? KartSemasi,
    string KartKategori,
    string Marka,
    string? LogoDosya,
    bool   AcquirerAktif,
    int    BankaSayisi,
    int    KategoriSayisi);
