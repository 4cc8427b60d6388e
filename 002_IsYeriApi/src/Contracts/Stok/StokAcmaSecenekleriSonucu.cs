using System.Collections.Generic;

namespace IsYeriApi.Contracts.Stok;

/// <summary>
/// Mobilin stok kartı ekranında gösterdiği birim ve KDV listesi.
/// </summary>
public sealed record StokAcmaSecenekleriSonucu
{
	/// <summary>
	/// When AcmaAcik is false the lists still must be set, since every member is required.
	/// </summary>
	public required bool AcmaAcik { get; init; }
	public required IReadOnlyList<string> Birimler { get; init; }
	public required IReadOnlyList<StokKdvSecenegiDto> KdvSecenekleri { get; init; }
}
