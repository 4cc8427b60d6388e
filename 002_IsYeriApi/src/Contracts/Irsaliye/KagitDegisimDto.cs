namespace IsYeriApi.Contracts.Irsaliye;

/// <summary>
/// Bir kagit satirinda yapilan alan degisikligi.
/// </summary>
public record KagitDegisimDto
{
    /// <summary>
    /// Degisen kagit satirinin kimligi; null ise satir eslesmesi StokKod ile yapilamaz, sadece
    /// bilgi amaclidir.
    /// </summary>
    public Guid? SthGuid { get; init; }
    public string? StokKod { get; init; }
    public string? Detay { get; init; }
    public string? KullaniciAdi { get; init; }
    public DateTime? Zaman { get; init; }
}
