namespace IsYeriApi.Contracts.Kasa;

/// <summary>
/// Kasa yazma islemlerindeki kullanici alani. <c>Id</c> nullable.
/// </summary>
public sealed record KasaKullanici(int? Id, string Adi);

public sealed record KasaKategoriDto
{
	public int Id { get; init; }
	/// <summary>
	/// Defaults to an empty string, so an omitted name stays "" rather than null.
	/// </summary>
	public string Ad { get; init; } = "";
	public int Sira { get; init; }
	public byte Yon { get; init; }
	public bool Aktif { get; init; }
	public bool Sistem { get; init; }
}

/// <summary>
/// Kasa tablolarinda kullanilan bir kisinin kisa temsili.
/// </summary>
public sealed record KasaPersonelKisaDto
{
	public int Id { get; init; }
	/// <summary>
	/// Ad and Tip likewise default to empty strings when omitted.
	/// </summary>
	public string Ad { get; init; } = "";
	public string Tip { get; init; } = "";
	public bool Aktif { get; init; }
}
