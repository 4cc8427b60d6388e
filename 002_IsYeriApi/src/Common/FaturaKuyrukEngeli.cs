namespace IsYeriApi.Common;

/// <summary>
/// e-Fatura kuyrugunu durduran bir belgenin kaydi: engelin turu, belge, baslangic zamani (UTC),
/// arkasinda bekleyen belge sayisi ve varsa nedeni.
/// </summary>
public sealed record FaturaKuyrukEngeli(
    FaturaKuyrukEngelTuru Tur,
    string Belge,
    DateTime BaslangicUtc,
    int Arkada,
    string? Neden = null);
