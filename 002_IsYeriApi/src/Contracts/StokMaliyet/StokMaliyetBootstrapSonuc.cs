/*
 * Immutable record of nine integer counters and one long SureMs value; record equality compares
 * every field.
 */
namespace IsYeriApi.Contracts.StokMaliyet;

public sealed record StokMaliyetBootstrapSonuc(
    int ToplamHareket,
    int IslenenHareket,
    int GirisHareketi,
    int CikisHareketi,
    int IadeHareketi,
    int TransferHareketi,
    int DigerHareket,
    int KurBulunamayanHareket,
    int StokSnapshotSayisi,
    long SureMs);
