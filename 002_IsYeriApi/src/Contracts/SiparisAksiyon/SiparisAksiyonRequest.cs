namespace IsYeriApi.Contracts.SiparisAksiyon;

/// <summary>Toplu sipariş aksiyonu (onayla, geri çevir, kapat, geri aç) isteği.</summary>
public record SiparisAksiyonRequest
{
    public List<SiparisSatirReferans> Satirlar { get; init; } = new();
}

/// <summary>
/// EngellenenEvrak yalnız geri çevirmede dolar: kilitli olduğu için atlanan evrak sayısı.
/// </summary>
public record SiparisAksiyonResponse
{
    public int EtkilenenSatir { get; init; }
    public int EngellenenEvrak { get; init; }
}
