namespace IsYeriApi.Contracts.SiparisAksiyon;

/// <summary>
/// Bir sipariş satırına başvuru: Uid varsa satır ondan çözülür, yoksa (Seri, Sira, SatirNo)
/// koordinatı kullanılır. SatirNo boşsa başvuru belge seviyesindedir (belgenin bütün satırları).
/// </summary>
public sealed record SiparisSatirReferans
{
    public string? Seri { get; init; }
    public int Sira { get; init; }
    public int? SatirNo { get; init; }
    public Guid? Uid { get; init; }
}
