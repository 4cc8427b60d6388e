/*
 * Declares an empty partial static class and a row record holding a code, a title and a decimal
 * balance.
 */
using IsYeriApi.Contracts.Patron;

namespace IsYeriApi.Common;

public static partial class PatronBirlestirme
{
}

public sealed record PatronCariGrupSatiri(string Kod, string Unvan, decimal Bakiye);
