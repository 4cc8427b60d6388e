/*
 * Immutable positional record carrying a date range, five day counts and an elapsed millisecond
 * total.
 */
using System;

namespace IsYeriApi.Contracts.Tcmb;

public sealed record TcmbKurBootstrapSonuc(
	DateOnly BaslangicTarihi,
	DateOnly BitisTarihi,
	int IstenenGunSayisi,
	int BulunanGunSayisi,
	int BulunamayanGunSayisi,
	int EklenenGunSayisi,
	int HataliGunSayisi,
	long SureMs);
