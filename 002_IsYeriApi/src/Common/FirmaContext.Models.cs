/*
 * Declares one immutable positional record that compares by value.
 */
using System;

namespace IsYeriApi.Common
{
    /// <summary>
    /// CariCins and CariKod are optional and default to null.
    /// </summary>
    public sealed record PatronProjeStokHam(string FirmaKod, string ProjeKod, int Tip, decimal Tutar, DateTime Tarih, int? CariCins = null, string? CariKod = null);
}
