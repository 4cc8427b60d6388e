/*
 * Init-only record describing one log entry: an Id, a Seri/Sira pair, a SatirNo and optional text
 * and time fields.
 */
using System;

namespace IsYeriApi.Contracts.Teklif;

public record TeklifDuzenleLogDto
{
    public long Id { get; init; }
    /// <summary>
    /// Declared non-nullable, but stays null if an initializer does not set it.
    /// </summary>
    public string Seri { get; init; } = null!;
    public int Sira { get; init; }
    public int SatirNo { get; init; }
    public string? StokKod { get; init; }
    public string? Aksiyon { get; init; }
    public string? Detay { get; init; }
    public string? KullaniciAdi { get; init; }
    public DateTime? Zaman { get; init; }
}
