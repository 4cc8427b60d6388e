namespace IsYeriApi.Contracts.Kasa;

// Kasa yazma istekleri; tarihler yyyy-MM-dd metni olarak gelir, servis ayrıştırır.

public sealed record KasaHareketIstekDto
{
	/// <summary>
	/// The date arrives as yyyy-MM-dd text and the service parses it, so binding never fails on a
	/// bad or missing date.
	/// </summary>
	public string? Tarih { get; init; }
	public int? KategoriId { get; init; }
	public string? Aciklama { get; init; }
	/// <summary>
	/// Omitted amounts bind as 0, not null.
	/// </summary>
	public decimal Giren { get; init; }
	public decimal Cikan { get; init; }
	public int? PersonelId { get; init; }
	public bool NakitDisi { get; init; }
	/// <summary>
	/// Eklemede verilirse yeni satır bu hareketin arkasına yerleşir; düzeltmede yok sayılır.
	/// </summary>
	public long? OncekiHareketId { get; init; }
}

public sealed record KasaSayimIstekDto
{
	public string? Tarih { get; init; }
	public decimal Sayilan { get; init; }
	public string? Notu { get; init; }
	public long? DefterSira { get; init; }
}

public sealed record KasaPersonelIstekDto
{
	public string? Ad { get; init; }
	public string? Tip { get; init; }
	public bool Aktif { get; init; }
	public string? IseBaslama { get; init; }
	public string? Notlar { get; init; }
	public string? AdDurumu { get; init; }
}

public sealed record KasaPersonelHareketIstekDto
{
	/// <summary>
	/// Not nullable, so a missing PersonelId binds as 0 rather than null.
	/// </summary>
	public int PersonelId { get; init; }
	public string? Tur { get; init; }
	public string? Tarih { get; init; }
	public string? Aciklama { get; init; }
	public decimal Borc { get; init; }
	public decimal Alacak { get; init; }
}
