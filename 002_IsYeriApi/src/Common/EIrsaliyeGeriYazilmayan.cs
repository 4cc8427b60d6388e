namespace IsYeriApi.Common;

/// <summary>
/// GİB'den numara alınmış ama DB'ye GERİ YAZILMAMIŞ evrak.
/// </summary>
public sealed record EIrsaliyeGeriYazilmayan(
    int    Sira,
    string Uuid,
    Guid   EirGuid,
    string CariKod,
    DateTime KesimYerel,
    DateTime? IlkDenemeYerel,
    bool   IadeMi,
    string? SonHataKodu = null)
{
    /// <summary>
    /// Only the exact code, compared case-sensitively, counts as a rejection; a null SonHataKodu
    /// gives false.
    /// </summary>
    public bool MikroReddetti => string.Equals(SonHataKodu, "MIKRO_REDDETTI", StringComparison.Ordinal);
}

/// <summary>
/// Bağı bulunamayan e-İrsaliye kaydı: sıra, UUID ve varsa gönderim zamanı.
/// </summary>
public sealed record EIrsaliyeBagsiz(
    int       Sira,
    string    Uuid,
    DateTime? GonderimYerel);
