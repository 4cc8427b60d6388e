/*
 * Immutable pair of two account strings, compared by value as a record.
 */
namespace IsYeriApi.Common;

public sealed record FisTevkifatHesabi(string KdvHesabi, string SatisHesabi);
