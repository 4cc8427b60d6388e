namespace IsYeriApi.Contracts.Firma;

/// <summary>
/// Bir firma kodunun mobil istemciye gonderilen kimlik ve acilis kapsami ozeti.
/// </summary>
public sealed record FirmaKimligiDto
{
    public string FirmaKodu { get; init; } = "";
    public string Ad { get; init; } = "";
    public string LogoUrl { get; init; } = "";
    public string LogoKoyuUrl { get; init; } = "";
    public string MarkaRengi { get; init; } = "";
    /// <summary>
    /// The list properties default to empty lists rather than null, so callers can iterate without
    /// checks.
    /// </summary>
    public IReadOnlyList<string> Moduller { get; init; } = [];
    public IReadOnlyList<string> Ekranlar { get; init; } = [];
    public IReadOnlyList<CalismaFirmasiDto> CalismaFirmalari { get; init; } = [];
    /// <summary>personel: kendi plasiyer kapsami (TBLPERSONELFIRMASIFIRMA). calisma: normal calisma ornegi.</summary>
    public string PatronAcilisKapsami { get; init; } = "calisma";
}
