namespace IsYeriApi.Common;

/// <summary>
/// Stok satışının ay kırılımındaki ham toplamları.
/// </summary>
public sealed record PatronStokSatisAyiHam(
    string Ay,
    decimal Tutar,
    decimal Miktar,
    decimal GrupIciTutar = 0m,
    decimal GrupIciMiktar = 0m);
