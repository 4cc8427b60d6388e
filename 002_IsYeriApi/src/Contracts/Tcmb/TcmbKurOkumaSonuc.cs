/*
 * Immutable record of two dates and decimal rates, where UsdSatis alone is non-nullable and the
 * EUR and GBP values default to null.
 */
using System;

namespace IsYeriApi.Contracts.Tcmb;

public sealed record TcmbKurOkumaSonuc(
	 DateOnly IstenenTarih,
	 DateOnly KurTarihi,
	 decimal UsdSatis,
	 decimal? UsdDalreza,
	 decimal? EurSatis = null,
	 decimal? EurDalreza = null,
	 decimal? GbpSatis = null,
	 decimal? GbpDalreza = null);
