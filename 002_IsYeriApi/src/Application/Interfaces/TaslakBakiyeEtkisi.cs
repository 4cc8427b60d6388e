/*
 * Record of a CariKod, an optional DateOnly, and a decimal amount.
 */
namespace IsYeriApi.Application.Interfaces;

public sealed record TaslakBakiyeEtkisi(string CariKod, DateOnly? Tarih, decimal Tutar);
