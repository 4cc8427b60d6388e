namespace IsYeriApi.Contracts.SiparisAksiyon;

/// <summary>Geri çevirme sonucu: güncellenen satır ve kilitli olduğu için atlanan evrak sayısı.</summary>
public sealed record GeriCevirResult(int EtkilenenSatir, int EngelliEvrak);
