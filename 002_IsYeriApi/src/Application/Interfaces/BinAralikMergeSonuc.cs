/*
 * Carries three immutable counts of added, updated and deleted rows after a merge.
 */
namespace IsYeriApi.Application.Interfaces;

public sealed record BinAralikMergeSonuc(int Eklenen, int Guncellenen, int Silinen);
