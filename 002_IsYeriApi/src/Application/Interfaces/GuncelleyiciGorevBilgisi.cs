/*
 * Immutable record holding a GuncelleyiciGorevDurumu plus nullable last-run time, exit code and
 * next-run time.
 */
namespace IsYeriApi.Application.Interfaces;

public sealed record GuncelleyiciGorevBilgisi(
    GuncelleyiciGorevDurumu Durum,
    DateTimeOffset? SonKosu,
    int? SonCikisKodu,
    DateTimeOffset? SiradakiKosu);
