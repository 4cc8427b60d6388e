namespace IsYeriApi.Contracts.Stok;

/// <summary>
/// Mobilin stok kartı formunda benzersiz kod kontrolü için hafif okuma sözleşmesi.
/// </summary>
public sealed record StokKodMusaitDto
{
	public required string Kod { get; init; }
	public required bool Musait { get; init; }
	/// <summary>
	/// Optional; not required, so it may be left unset, for example when Musait is true.
	/// </summary>
	public string MevcutStokAdi { get; init; }
}
