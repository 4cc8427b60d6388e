namespace IsYeriApi.Contracts.Stok;

/// <summary>
/// One tax-rate choice; Oran is the stored rate while VergiPntr links the card choice to the sales
/// invoice tax pointer, so both must stay consistent.
/// </summary>
public sealed record StokKdvSecenegiDto
{
	/// <summary>
	/// sto_toptan_vergi olarak saklanan KDV oranı.
	/// </summary>
	public required int Oran { get; init; }

	/// <summary>
	/// Satış fatura tarafındaki output tax pointer'ı satisvergipntr ile kart seçimi için ortak anahtardır.
	/// </summary>
	public required byte VergiPntr { get; init; }

	/// <summary>
	/// Accounting group code, name and account code travel with each tax-rate choice.
	/// </summary>
	public required string MuhGrupKodu { get; init; }
	public required string MuhGrupAdi { get; init; }
	public required string MuhKod { get; init; }
}
