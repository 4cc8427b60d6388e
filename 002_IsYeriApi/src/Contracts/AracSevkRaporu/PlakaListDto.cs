namespace IsYeriApi.Contracts.AracSevkRaporu;

/// <summary>Araç sevk raporu plaka filtresi için.</summary>
public record PlakaListDto
{
    /// <summary>
    /// Never null by default; SonKullanim may be absent.
    /// </summary>
    public string Plaka { get; init; } = string.Empty;
    public DateTime? SonKullanim { get; init; }
}
