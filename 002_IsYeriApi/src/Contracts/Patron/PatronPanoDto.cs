namespace IsYeriApi.Contracts.Patron;

/// <summary>
/// The owner's dashboard: one summary card per panel, in the configured order. HesaplanmaUtc is the
/// oldest computation time among the cards, so it tells how stale the dashboard's data can be.
/// </summary>
public sealed class PatronPanoDto
{
    public string Firma { get; set; } = "";
    public bool Konsolide { get; set; }
    public IReadOnlyList<PatronFirmaDto> Firmalar { get; set; } = Array.Empty<PatronFirmaDto>();
    public DateTime HesaplanmaUtc { get; set; }
    public IReadOnlyList<PatronPanelOzetDto> Paneller { get; set; } = Array.Empty<PatronPanelOzetDto>();
}
