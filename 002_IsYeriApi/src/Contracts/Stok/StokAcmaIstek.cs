namespace IsYeriApi.Contracts.Stok;

/// <summary>
/// Mobile request to open a stock card; IstekKimligi lets repeated submissions of one card be
/// recognised.
/// </summary>
public sealed class StokAcmaIstek
{
	public string Kod { get; set; }
	public string Isim { get; set; }
	public string Birim { get; set; }
	public int KdvOrani { get; set; }

	// Mobil tarafından üretilir; aynı kart için tekrar tekrar açılan işlemleri engeller.
	public string IstekKimligi { get; set; }
}
